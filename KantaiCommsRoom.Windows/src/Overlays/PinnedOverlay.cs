using System.Windows;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// One overlay window pinned to a point of the game: the window's left edge, centre or right edge
/// (by alignment) sits on that point. It shows while it is wanted and the main window is active.
/// </summary>
internal sealed class PinnedOverlay<TWindow> : IGameOverlay
    where TWindow : GameOverlayWindow, new()
{
    private readonly Window owner;
    private readonly FrameworkElement gamePane;
    private readonly Point gameAnchor;
    private readonly HorizontalAlignment alignment;
    /// <summary>
    /// Created on first use through Window and kept until shutdown. Hide only hides it.
    /// </summary>
    private TWindow? window;
    private bool wanted;
    /// <summary>
    /// Starts false, so nothing shows until SetOwnerActive(true). The host calls SetOwnerActive in
    /// its constructor.
    /// </summary>
    private bool ownerActive;

    public PinnedOverlay(Window owner, FrameworkElement gamePane, Point gameAnchor, HorizontalAlignment alignment)
    {
        this.owner = owner;
        this.gamePane = gamePane;
        this.gameAnchor = gameAnchor;
        this.alignment = alignment;
    }

    public bool IsVisible => (window?.IsVisible) == true;

    public bool IsWanted => wanted;

    /// <summary>
    /// Creates the window on first use; the caller fills it before Show.
    /// </summary>
    public TWindow Window => window ??= new TWindow { Owner = owner };

    public void Show()
    {
        wanted = true;
        ApplyVisibility();
    }

    public void Hide()
    {
        wanted = false;
        ApplyVisibility();
    }

    public void SetOwnerActive(bool value)
    {
        ownerActive = value;
        ApplyVisibility();
    }

    public void Reposition(in OverlayProjection projection)
    {
        if (window is null || !window.IsVisible || !projection.IsValid) return;
        // Layout is brought up to date so the width of new content is used for the alignment.
        window.UpdateLayout();
        var point = projection.Project(gameAnchor);
        // For example, with Right alignment, a 60-wide window and a projected x of 1000, Left is
        // 940.
        window.Left = alignment switch
        {
            HorizontalAlignment.Center => point.X - window.ActualWidth / 2,
            HorizontalAlignment.Right => point.X - window.ActualWidth,
            _ => point.X
        };
        window.Top = point.Y;
    }

    /// <summary>
    /// A window that was never created is left alone.
    /// </summary>
    public void CloseForShutdown() => window?.CloseForShutdown();

    /// <summary>
    /// Every state change passes through here. The window is visible only while it is both wanted
    /// and the owner is active.
    /// </summary>
    private void ApplyVisibility()
    {
        if (wanted && ownerActive)
        {
            var shown = Window;
            // Shown before Reposition, which places only a visible window.
            if (!shown.IsVisible) shown.Show();
            var projection = OverlayProjection.Create(owner, gamePane);
            Reposition(in projection);
        }
        else
        {
            // Hiding never creates a window that was never used.
            window?.Hide();
        }
    }
}
