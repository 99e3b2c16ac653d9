/*
 * Shows notification toasts one at a time in a single reused window, centered near the top of the
 * game pane. Show either holds content in the deferred queue while a battle phase is active or
 * passes it to the display queue. UpdateBattlePhase opens and closes that phase from classified
 * game responses, and when a phase ends it moves the deferred items into the display queue. The
 * window's PresentationCompleted event pulls the next item, and the presenting flag stops a new
 * arrival from starting a second presentation; the current one is asked to expedite instead.
 */
using System.Collections.Generic;
using System.Windows;
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// 게임 화면 중앙 상단에 알림 토스트를 띄운다. 이 클래스는 토스트 표시/대기열만 담당한다.
/// 하나의 토스트 창을 재사용하며 Show/Hide 만 반복한다.
///
/// 전투 단계(battlePhaseActive) 동안에는 표시를 삼키지 않고 제한 개수까지
/// 지연 보관했다가(초과 시 가장 오래된 것을 버린다), 단계가 끝나면(실제 모항 복귀,
/// 취소 등) 도착 순서대로 이어 표시한다.
/// </summary>
internal sealed class OverlayToastPresenter : IGameOverlay
{
    private const double VisibleGap = 14;
    private const double TopMargin = 52;
    private const int MaxDeferredToasts = 30;

    private readonly Window owner;
    private readonly FrameworkElement gamePane;

    private NotificationToastWindow? window;
    private bool battlePhaseActive;
    private bool ownerActive;
    private bool presenting;
    private readonly Queue<NotificationToastContent> queue = new();
    private readonly Queue<NotificationToastContent> deferred = new();

    public OverlayToastPresenter(Window owner, FrameworkElement gamePane)
    {
        this.owner = owner;
        this.gamePane = gamePane;
    }

    public bool IsVisible => (window?.IsVisible) == true;

    public void Show(NotificationToastContent content)
    {
        if (battlePhaseActive)
        {
            while (deferred.Count >= MaxDeferredToasts) deferred.Dequeue();
            deferred.Enqueue(content);
            return;
        }
        Enqueue(content);
    }

    public void UpdateBattlePhase(ResponseClassification classification)
    {
        switch (classification.Kind)
        {
            case KancolleResponseKind.CombatStart:
            case KancolleResponseKind.LdaStart:
            case KancolleResponseKind.AirRaid:
                battlePhaseActive = true;
                break;
            // Only an actual port return ends the phase; any other Port response falls through
            // with no effect.
            case KancolleResponseKind.Port when classification.IsActualPort:
            case KancolleResponseKind.MissionCanceled:
            case KancolleResponseKind.AirRaidEnd:
                // Flushing only on a true-to-false transition means end signals that arrive
                // outside a battle do not pump the queue again.
                if (battlePhaseActive)
                {
                    battlePhaseActive = false;
                    FlushDeferred();
                }
                break;
        }
    }

    public void SetOwnerActive(bool value)
    {
        ownerActive = value;
        if (value) return;
        // Only the display queue is cleared, so toasts deferred during a battle survive
        // deactivation.
        queue.Clear();
        presenting = false;
        window?.HideImmediate();
    }

    public void Reposition(in OverlayProjection projection)
    {
        if (window is null || !window.IsVisible || !projection.IsValid) return;
        // Forces a layout pass so that ActualWidth reflects the current content before the window
        // is centered.
        window.UpdateLayout();
        // Projects the top-center of the game area to screen coordinates. The window top ends up
        // VisibleGap minus TopMargin from that point, which places it 38 units above it.
        var center = projection.Project(new Point(projection.GameWidth / 2, 0));
        window.Left = center.X - window.ActualWidth / 2;
        window.Top = center.Y + VisibleGap - TopMargin;
    }

    public void CloseForShutdown() => window?.CloseForShutdown();

    void IGameOverlay.Reposition(in OverlayProjection projection) => Reposition(in projection);

    private void Enqueue(NotificationToastContent content)
    {
        queue.Enqueue(content);
        PumpOrExpedite();
    }

    private void FlushDeferred()
    {
        while (deferred.Count > 0) queue.Enqueue(deferred.Dequeue());
        PumpOrExpedite();
    }

    private void PumpOrExpedite()
    {
        // While a toast is showing, the new item stays in the queue and the current toast is asked
        // to hurry; the completion handler then presents the next item.
        if (presenting) window?.ExpediteHold();
        else PresentNext();
    }

    private void PresentNext()
    {
        if (queue.Count == 0)
        {
            presenting = false;
            return;
        }
        // 메인 창 비활성·최소화 동안에는 표시하지 않고 폐기한다. 보이지 않던 이벤트를
        // 복원 시 쏟아내지 않는다.
        if (!ownerActive)
        {
            queue.Clear();
            presenting = false;
            window?.HideImmediate();
            return;
        }

        var content = queue.Dequeue();
        presenting = true;
        var toast = EnsureWindow();
        toast.SetContent(content);
        if (!toast.IsVisible) toast.Show();
        var projection = OverlayProjection.Create(owner, gamePane);
        Reposition(in projection);
        // Tells the window whether more items are still waiting after this one.
        toast.PlayPresentation(queue.Count > 0);
    }

    private void OnPresentationCompleted()
    {
        if (queue.Count > 0) PresentNext();
        else presenting = false;
    }

    private NotificationToastWindow EnsureWindow()
    {
        if (window is null)
        {
            window = new NotificationToastWindow { Owner = owner };
            // Subscribed only when the window is created, because the same window is reused for
            // every toast.
            window.PresentationCompleted += OnPresentationCompleted;
        }
        return window;
    }
}
