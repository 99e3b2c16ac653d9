using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The secretary ship (first ship of the first fleet) in its full art from the browser cache, the
/// damaged art at half HP or less. The art fills the host's height with the face centred across
/// it when the ship graph master gives the face; until the art is cached nothing shows.
/// </summary>
public sealed class SecretaryArtView
{
    private readonly FrameworkElement host;
    private readonly Image image;
    private readonly ScaleTransform scale;
    private readonly SafeGamePipeline pipeline;
    private readonly ReceivedImageCache? imageCache;
    private ShipSnapshot? secretary;
    private ShipFullArtPlacement? placement;
    /// <summary>
    /// Each load captures this counter. A finished background load is shown only while the counter
    /// still matches, so bumping it drops a pending load.
    /// </summary>
    private int loadGeneration;

    public SecretaryArtView(
        FrameworkElement host,
        Image image,
        ScaleTransform scale,
        SafeGamePipeline pipeline,
        ReceivedImageCache? imageCache)
    {
        this.host = host;
        this.image = image;
        this.scale = scale;
        this.pipeline = pipeline;
        this.imageCache = imageCache;
        // With top-left anchoring and no stretch, only the ScaleTransform and the left margin set
        // by Reposition decide where the art sits.
        image.HorizontalAlignment = HorizontalAlignment.Left;
        image.VerticalAlignment = VerticalAlignment.Top;
        image.Stretch = Stretch.None;
    }

    public void Apply(HarborSnapshot snapshot)
    {
        var ship = snapshot.Fleets.FirstOrDefault(fleet => fleet.FleetId == 1)?.Ships.FirstOrDefault();
        if (ship is null || ship.ShipId <= 0)
        {
            secretary = null;
            placement = null;
            // Drops any load still running for the previous secretary, so its art can't appear
            // after clearing.
            loadGeneration++;
            image.Source = null;
            return;
        }

        var damaged = ship.IsModeratelyDamaged();
        // The same ship in the same damage state keeps the art already shown; only the placement
        // is refreshed.
        var sameArt = secretary is not null
            && secretary.ShipId == ship.ShipId
            && secretary.IsModeratelyDamaged() == damaged
            && image.Source is not null;
        secretary = ship;
        // This is resolved before the sameArt branch so that a repositioning also uses the current
        // HP.
        placement = pipeline.ResolveShipFullArtPlacement(ship.ShipId, ship.CurrentHp, ship.MaxHp);
        if (sameArt)
        {
            Reposition();
            return;
        }

        if (imageCache?.TryGetDecodedShipFullArtSource(ship.ShipId, damaged) is { } decoded)
        {
            Show(decoded);
            return;
        }

        var generation = ++loadGeneration;
        var shipId = ship.ShipId;
        var cache = imageCache;
        if (cache is null)
        {
            image.Source = null;
            return;
        }

        // Decoding runs off the UI thread and the continuation runs back on it. A faulted or
        // cancelled load shows nothing, and a null result clears the image.
        _ = Task.Run(() => cache.GetCachedShipFullArtSource(shipId, damaged))
            .ContinueWith(
                task =>
                {
                    if (generation == loadGeneration && task.Status == TaskStatus.RanToCompletion)
                    {
                        Show(task.Result);
                    }
                },
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Fits the art to the host again after the host's size changed.
    /// </summary>
    public void Reposition()
    {
        if (image.Source is not { Width: > 0, Height: > 0 } source || host.ActualHeight <= 0 || host.ActualWidth <= 0)
        {
            return;
        }

        // The art always fills the host's height. For example, a host 600 high and art 1200 high
        // give a factor of 0.5.
        var factor = host.ActualHeight / source.Height;
        scale.ScaleX = factor;
        scale.ScaleY = factor;
        var faceCenter = placement is { FaceW: > 0, FaceH: > 0 } face
            ? face.FaceX + face.FaceW / 2d
            : source.Width / 2d;
        // This puts the face centre at the middle of the host. A host 400 wide, a face centre at
        // 500 and a factor of 0.5 give 200 − 250 = −50.
        var left = host.ActualWidth / 2 - faceCenter * factor;
        // The art never leaves a gap at either side when it is wide enough to cover the host.
        var scaledWidth = source.Width * factor;
        // Wide art is clamped between host width − scaled width and 0. Narrower art is centred
        // instead.
        left = scaledWidth >= host.ActualWidth
            ? Math.Clamp(left, host.ActualWidth - scaledWidth, 0)
            : (host.ActualWidth - scaledWidth) / 2;
        image.Margin = new Thickness(left, 0, 0, 0);
    }

    private void Show(ImageSource? source)
    {
        image.Source = source;
        Reposition();
    }
}
