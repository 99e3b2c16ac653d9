/*
 * Updates image-bearing UI after the image cache changes, waiting a short delay first so that
 * several changes are handled by a single pass. It reads the banner paths on the dispatcher and
 * stops early when there are no banners, the window is closing, the token is cancelled, or a newer
 * refresh generation has started. Otherwise it resolves the batch on the thread pool, then redraws
 * the banner, equipment icon, ship roster, map HP and audio playlist views on the dispatcher at
 * background priority. Cancellation ends the method silently, and other failures are logged.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.DevTools;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.QuestTracking.Google;
using KantaiCommsRoom.Windows.Recording;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.Settings;
using KantaiCommsRoom.Windows.Ships;
using Serilog;
using Velopack;
using Velopack.Sources;
using KantaiCommsRoom.Core;
using System.Diagnostics.CodeAnalysis;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private async Task RefreshResolvedImagesAfterCacheUpdateAsync(CancellationToken cancellationToken, int generation)
    {
        try
        {
            await Task.Delay(ImageCacheUiRefreshBatchDelay, cancellationToken).ConfigureAwait(true);
            var bannerPaths = await Dispatcher.InvokeAsync(
                () => homeBanners.Select(item => item.ImagePath).ToArray(),
                DispatcherPriority.Background);
            // The generation check lets only the most recently scheduled refresh continue; an
            // earlier call whose generation has been superseded stops here.
            if (bannerPaths.Length == 0 ||
                isClosing ||
                cancellationToken.IsCancellationRequested ||
                generation != imageCacheUiRefreshGeneration)
            {
                return;
            }

            var snapshot = latestHarborSnapshot;
            // Resolution runs on the thread pool so the UI thread is not blocked by it.
            var resolved = await Task.Run(
                () => BannerImageCache.ResolveBatch(bannerPaths),
                cancellationToken).ConfigureAwait(true);
            await Dispatcher.InvokeAsync(() =>
            {
                homeBannerPanel.RefreshItemImages();
                ProductionEquipmentIconPanel.RefreshResolvedImages();
                // The roster is redrawn only while it is shown and not already loading.
                if (shipRosterWindow is not null &&
                    shipRosterWindow.IsVisible &&
                    !shipRosterWindow.IsLoading)
                {
                    // The roster redraw is not awaited, so its failures never reach the catch
                    // blocks of this method.
                    _ = shipRosterWindow.ShowCachedRosterAsync(syncImages: false, scopeFilter: CurrentShipListFilter());
                }

                if (MapHpWindowControllerFactory.ShouldRenderMapHp(mapHpWindow))
                {
                    mapHpWindow?.RefreshResolvedImages();
                }
                if (HarborAudioPlaylistControl.ShouldRefreshAfterImageCache(mapHpWindow, harborPage))
                {
                    harborPage?.RefreshHarborAudioPlaylist();
                }
                if (HarborAudioPlaylistControl.ShouldRefreshAfterImageCache(supplyDashboardWindow, harborPage))
                {
                    supplyDashboardWindow?.RefreshHarborAudioPlaylist();
                }
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any non-cancellation failure is logged and swallowed, so a failed refresh never
            // propagates to the caller.
            Log.Warning(ex, "画像キャッシュ UI 反映に失敗");
            debugLogWriter?.Write($"image-cache ui-refresh-failed {ex.GetType().Name}");
        }
    }
}
