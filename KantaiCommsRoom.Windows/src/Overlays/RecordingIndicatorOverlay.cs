/*
 * Keeps a recording indicator pinned Margin units in from the top-left corner of the game pane,
 * visible only while recording is on and the owner window is active. Both setters update their
 * flag and then call ApplyVisibility, which creates, shows and positions the window, or hides it
 * otherwise.
 */
using System.Windows;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>게임 영역 좌상단에 고정되는 녹화 표시.</summary>
internal sealed class RecordingIndicatorOverlay : IGameOverlay
{
    private const double Margin = 10;

    private readonly Window owner;
    private readonly FrameworkElement gamePane;
    private RecordingIndicatorWindow? window;
    private bool recording;
    private bool ownerActive;

    public RecordingIndicatorOverlay(Window owner, FrameworkElement gamePane)
    {
        this.owner = owner;
        this.gamePane = gamePane;
    }

    public bool IsVisible => (window?.IsVisible) == true;

    public void SetRecording(bool value)
    {
        recording = value;
        // Creates the window as soon as recording starts, even while the owner is inactive;
        // otherwise ApplyVisibility creates it only once both flags are set.
        if (value) EnsureWindow();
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
        var point = projection.Project(new Point(0, 0));
        window.Left = point.X + Margin;
        window.Top = point.Y + Margin;
    }

    public void CloseForShutdown() => window?.CloseForShutdown();

    void IGameOverlay.Reposition(in OverlayProjection projection) => Reposition(in projection);

    private RecordingIndicatorWindow EnsureWindow()
    {
        return window ??= new RecordingIndicatorWindow { Owner = owner };
    }

    private void ApplyVisibility()
    {
        if (recording && ownerActive)
        {
            var indicator = EnsureWindow();
            if (!indicator.IsVisible) indicator.Show();
            var projection = OverlayProjection.Create(owner, gamePane);
            Reposition(in projection);
        }
        else
        {
            // The window is hidden rather than closed, so it can be shown again when both
            // conditions hold.
            window?.Hide();
        }
    }
}
