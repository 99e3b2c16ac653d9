/*
 * Fills in fleet-row banner images that were missing when the rows were built. The synchronous
 * pass collects the missing paths from the UI state, looks each one up through
 * `shipBannerImageProvider` and hands the results to the rows together. The async pass starts
 * after an image-cache event, tagged with the generation current when it started. It first waits a
 * batch delay, then repeats on the UI thread: collect missing paths, refresh them in
 * `receivedImageCache` off the UI thread, and re-run the synchronous pass. It stops when nothing
 * is missing, the window closes, it is cancelled, or `imageCacheUiRefreshGeneration` moves past
 * its own generation.
 */
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Looks the missing banners up again and puts the ones now cached into their rows.
    /// </summary>
    private void RefreshFleetImageViewModels()
    {
        // Without a provider no path can be resolved, so the rows keep their current images.
        if (shipBannerImageProvider is null)
        {
            return;
        }

        // An empty result means every row already has its banner, so nothing is looked up.
        var missingPaths = CaptureMissingFleetImagePaths();
        if (missingPaths.Length == 0)
        {
            return;
        }

        // Paths are compared ordinally, so a path repeated in the list is stored once. A null
        // value is kept and passed on as a lookup that still found no image.
        var resolved = new Dictionary<string, ImageSource?>(StringComparer.Ordinal);
        foreach (var path in missingPaths)
        {
            resolved[path] = shipBannerImageProvider.GetBannerImageSource(path);
        }

        ApplyResolvedFleetImages(resolved);
    }

    /// <summary>
    /// After the image cache reports new files, retries the missing banners at growing intervals
    /// until none is missing; a newer cache event, cancellation or closing ends the retries.
    /// </summary>
    private async Task RefreshFleetImagesForCacheEventAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            // The first wait lets a burst of cache events settle before any work. Cancelling here
            // throws `OperationCanceledException`, which is caught below and ends the run quietly.
            await Task.Delay(ImageCacheUiRefreshBatchDelay, cancellationToken).ConfigureAwait(false);
            foreach (var delay in DelayedFleetImageRefreshIntervals)
            {
                // The missing paths are read on the dispatcher because they come from the row view
                // models.
                var missingPaths = await Dispatcher.InvokeAsync(
                    CaptureMissingFleetImagePaths,
                    DispatcherPriority.Background);
                // A newer cache event bumps `imageCacheUiRefreshGeneration`, so an older run sees
                // the mismatch and leaves the retries to the newer one.
                if (missingPaths.Length == 0
                    || isClosing
                    || cancellationToken.IsCancellationRequested
                    || generation != imageCacheUiRefreshGeneration)
                {
                    return;
                }

                // The cache refresh runs on the thread pool. It is skipped when
                // `receivedImageCache` is null, and the lookup afterwards still runs.
                await Task.Run(() => receivedImageCache?.RefreshPaths(missingPaths), cancellationToken).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    // The window may have closed or a newer event arrived while the refresh ran,
                    // so the same conditions are checked again before touching the rows.
                    if (!isClosing && !cancellationToken.IsCancellationRequested && generation == imageCacheUiRefreshGeneration)
                    {
                        RefreshFleetImageViewModels();
                    }
                }, DispatcherPriority.Background);
                // Once the last interval has elapsed the loop ends, even if some banners are still
                // missing.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, so the fire-and-forget caller never sees an
            // exception.
            Log.Warning(ex, "遅延画像キャッシュ反映に失敗");
            debugLogWriter?.Write("image-cache delayed-fill-failed " + ex.GetType().Name);
        }
    }
}
