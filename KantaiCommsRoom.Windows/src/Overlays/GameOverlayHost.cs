/*
 * Builds the five overlay windows against the owner window and game pane and keeps them in one
 * array, so activation, repositioning and shutdown reach all of them alike, while the damage glow
 * element is driven directly. Callers push content through the Show and Set methods, and
 * RepositionAll projects the game pane once and moves only the visible overlays. Once
 * CloseForShutdown has run, the closed flag makes the methods that check it do nothing. The hide
 * methods, UpdateBattlePhase and SetDamageGlow do not check the flag.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// Owns every overlay over the game area (toasts, damage warning, sally misdeploy warning, REC
/// dot, FPS reading) and the damage glow around it, and keeps them following the main window.
/// </summary>
public sealed class GameOverlayHost
{
    private static readonly Color CautionGlowColor = Color.FromRgb(0xFF, 0xA0, 0x30);
    private static readonly Color WarningGlowColor = Color.FromRgb(0xFF, 0x30, 0x30);

    private readonly Window owner;
    private readonly FrameworkElement gamePane;
    private readonly FrameworkElement damageGlow;
    private readonly OverlayToastPresenter toasts;
    private readonly RecordingIndicatorOverlay recordingIndicator;
    private readonly PinnedOverlay<DamageWarningWindow> damageWarning;
    private readonly PinnedOverlay<AmbientSallyWarningWindow> sallyWarning;
    private readonly PinnedOverlay<FpsIndicatorWindow> fpsIndicator;
    private readonly IGameOverlay[] overlays;
    /// <summary>
    /// Set once by CloseForShutdown and never cleared, so no overlay is shown, filled or moved
    /// after its window has been closed.
    /// </summary>
    private bool closed;

    public GameOverlayHost(Window owner, FrameworkElement gamePane, FrameworkElement damageGlow)
    {
        this.owner = owner;
        this.gamePane = gamePane;
        this.damageGlow = damageGlow;
        toasts = new OverlayToastPresenter(owner, gamePane);
        recordingIndicator = new RecordingIndicatorOverlay(owner, gamePane);
        // The damage warning hangs under the toast row, the sally warning under the REC dot and
        // the FPS reading in the top-right corner.
        damageWarning = new PinnedOverlay<DamageWarningWindow>(owner, gamePane, new Point(600, 96), HorizontalAlignment.Center);
        sallyWarning = new PinnedOverlay<AmbientSallyWarningWindow>(owner, gamePane, new Point(10, 40), HorizontalAlignment.Left);
        fpsIndicator = new PinnedOverlay<FpsIndicatorWindow>(owner, gamePane, new Point(1190, 10), HorizontalAlignment.Right);
        // SetOwnerActive, RepositionAll and CloseForShutdown walk the overlays in this order.
        overlays = [toasts, recordingIndicator, damageWarning, sallyWarning, fpsIndicator];
        // The glow starts hidden, and the overlays start in step with whether the owner is active
        // now; later activation changes must be passed in through SetOwnerActive.
        damageGlow.Visibility = Visibility.Collapsed;
        SetOwnerActive(owner.IsActive);
    }

    /// <summary>
    /// Comes from the pinned overlay's IsWanted, the same flag UpdateFpsReading checks before it
    /// takes a reading.
    /// </summary>
    public bool IsFpsIndicatorEnabled => fpsIndicator.IsWanted;

    public void ShowToast(NotificationToastContent content)
    {
        if (!closed) toasts.Show(content);
    }

    public void UpdateBattlePhase(ResponseClassification classification) => toasts.UpdateBattlePhase(classification);

    public void ShowDamageWarning(string warning)
    {
        if (closed) return;
        // The content is set before Show, so the window never appears with the previous warning
        // text.
        damageWarning.Window.SetWarning(warning);
        damageWarning.Show();
    }

    public void HideDamageWarning() => damageWarning.Hide();

    public void ShowSallyMisdeployWarning(AmbientSallyWarningContent content)
    {
        if (closed) return;
        sallyWarning.Window.SetWarning(content);
        sallyWarning.Show();
    }

    public void HideSallyMisdeployWarning() => sallyWarning.Hide();

    public void SetRecording(bool recording)
    {
        if (!closed) recordingIndicator.SetRecording(recording);
    }

    public void SetFpsIndicatorEnabled(bool enabled)
    {
        if (closed) return;
        if (enabled)
        {
            // A fresh start shows a placeholder until the probe's first reading arrives.
            fpsIndicator.Window.SetReading("FPS --", degraded: false);
            fpsIndicator.Show();
        }
        else
        {
            fpsIndicator.Hide();
        }
    }

    public void UpdateFpsReading(string text, bool degraded)
    {
        // A reading that arrives while the indicator is switched off is dropped, not kept, so
        // turning it back on shows the placeholder until the next reading.
        if (closed || !fpsIndicator.IsWanted) return;
        fpsIndicator.Window.SetReading(text, degraded);
        // The text width changes, so the right-aligned window is placed again.
        var projection = OverlayProjection.Create(owner, gamePane);
        fpsIndicator.Reposition(in projection);
    }

    public void SetDamageGlow(DamageGlowState state)
    {
        // None stops the blink, drops the effect and collapses the element; any other state builds
        // a new shadow effect on each call.
        if (state == DamageGlowState.None)
        {
            AttentionBlink.SetIsActive(damageGlow, false);
            damageGlow.Effect = null;
            damageGlow.Visibility = Visibility.Collapsed;
            return;
        }

        damageGlow.Effect = new DropShadowEffect
        {
            Color = state == DamageGlowState.Warning ? WarningGlowColor : CautionGlowColor,
            BlurRadius = 28,
            ShadowDepth = 0,
            Opacity = 0.9
        };
        damageGlow.Visibility = Visibility.Visible;
        // Only heavy damage blinks; caution glows steadily.
        AttentionBlink.SetIsActive(damageGlow, state == DamageGlowState.Warning);
        // A non-warning state sets Opacity back to 1.0, so a steady glow is at full strength
        // whatever value a previous blink left Opacity at.
        if (state != DamageGlowState.Warning) damageGlow.Opacity = 1.0;
    }

    public void SetOwnerActive(bool active)
    {
        if (closed) return;
        foreach (var overlay in overlays) overlay.SetOwnerActive(active);
    }

    public void RepositionAll()
    {
        if (closed) return;
        var projection = OverlayProjection.Create(owner, gamePane);
        // An invalid projection moves nothing, and each overlay stays where it was until the next
        // call.
        if (!projection.IsValid) return;
        foreach (var overlay in overlays)
        {
            if (overlay.IsVisible) overlay.Reposition(in projection);
        }
    }

    public void CloseForShutdown()
    {
        // The flag is set before the windows close, so any call made while they are closing
        // already finds the host closed; the blink is stopped last, and the glow's effect and
        // visibility are left as they are.
        if (closed) return;
        closed = true;
        foreach (var overlay in overlays) overlay.CloseForShutdown();
        AttentionBlink.SetIsActive(damageGlow, false);
    }
}
