namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// One overlay that GameOverlayHost keeps over the game area.
/// </summary>
internal interface IGameOverlay
{
    /// <summary>
    /// True only while the window exists and is shown. RepositionAll skips overlays that are not
    /// visible.
    /// </summary>
    bool IsVisible { get; }

    /// <summary>
    /// Overlays show only while the main window is active; false hides them.
    /// </summary>
    void SetOwnerActive(bool value);

    /// <summary>
    /// Moves a visible overlay to its place over the game area.
    /// </summary>
    void Reposition(in OverlayProjection projection);

    /// <summary>
    /// Closes the overlay's window for good, not just hiding it.
    /// </summary>
    void CloseForShutdown();
}
