/*
 * Applies battle timeline items, as they are released, to the timeline list and to the friendly
 * and enemy slot displays. AppendReleasedBattleTimelineItemAsync formats a displayable item into a
 * grouped, sorted log entry and then updates fleet state for it. When a guard identity is given,
 * it drops items that are no longer live. The projection methods copy a replayed battle state onto
 * the slots, applying the enemy side once per log id and the friendly side through
 * ApplyFriendlyFleetState. Enemy hits are matched to escort slots by id, name or order, and
 * gimmick-tagged events adjust the enemy combined-fleet gimmick HP display.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Battle;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.PhysicalEstimation;
using KantaiCommsRoom.Core.Battle.SessionObservation;
using KantaiCommsRoom.Core.Battle.Records;
using KantaiCommsRoom.Core.Battle.Shelling;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Communications;
using KantaiCommsRoom.Core.Community;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.MetadataCoverage;
using KantaiCommsRoom.Core.ModernizationLimitBreak;
using KantaiCommsRoom.Core.Narration.Character;
using KantaiCommsRoom.Core.Narration.Conversation;
using KantaiCommsRoom.Core.Narration.Logging;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Core.Narration.Runtime;
using KantaiCommsRoom.Core.Quests;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Models;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Velopack;
using Velopack.Sources;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using NavigationView = Wpf.Ui.Controls.NavigationView;
using UseCaseStatus = KantaiCommsRoom.Core.Narration.UseCaseStatus;
using UserControl = System.Windows.Controls.UserControl;
using KantaiCommsRoom.Windows.ViewModels;
using KantaiCommsRoom.Core.NarrationLab.Services;
using KantaiCommsRoom.Core.Narration.Audio;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Llm;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Heuristic;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks.BattleVoice;
using KantaiCommsRoom.Core.Narration.Conversation.Recording;
using KantaiCommsRoom.Core.Narration.Conversation.Playback;
using KantaiCommsRoom.Core.Narration.Conversation.Telemetry;
using KantaiCommsRoom.Core.Narration.Prompts.BattleVoice;
using KantaiCommsRoom.Core.Narration.Showcase;
using KantaiCommsRoom.Core.Narration.Showcase.Screenshots;
using KantaiCommsRoom.Windows.Narration.Audio;
using KantaiCommsRoom.Windows.Narration.Conversation;
using KantaiCommsRoom.Windows.Narration.LLM;
using KantaiCommsRoom.Core.Narration.LLM;
using ChatMessage = KantaiCommsRoom.Core.Narration.Conversation.Prompts.ChatMessage;
using ILLMBackend = KantaiCommsRoom.Core.Narration.LLM.ILLMBackend;
using KantaiCommsRoom.Core.QuestTracking;
using SpeechProfile = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechProfile;
using SpeechAudioEntry = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechAudioEntry;
using SpeechEvent = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEvent;
using SpeechEventType = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEventType;
using TargetingToastContext = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientTargetingToastContext;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// A stale item writes nothing. A non-displayable item only logs the suppression and sets the
    /// status, and also skips the fleet-state update.
    /// </summary>
    private async Task AppendReleasedBattleTimelineItemAsync(
        BattleSegment segment,
        BattleTimelineItem item,
        ActiveTimelineIdentity? liveGuard = null)
    {
        if (liveGuard is { } guard)
        {
            var live = IsActiveTimelineItem(
                guard,
                segment,
                item,
                "ui-append");
            if (!live)
                return;
        }

        if (!item.IsDisplayable)
        {
            battleTimelineFlowLogWriter?.WriteUiSuppressed(segment, item, "display-collapsed");
            SetStatus($"{segment.Kind} #{item.Event.Seq} 解放");
            return;
        }

        // The placeholder row is removed before a real entry is appended.
        RemovePlaceholder(TimelineItems);

        var formatted = FormatBattleTimelineLine(segment, item.Event);
        var line = formatted.Line;
        battleTimelineFlowLogWriter?.WriteUiAppend(segment, item, line);
        // The phase grouping is resolved first. If presentationOrder ranks this event's Seq, that
        // rank overrides both the sort key and the phase item key; otherwise the fallback priority
        // and the event Seq build the key.
        var (phaseItemKey, phaseGroupLabel, phaseLabel, fallbackPriority) =
            BattleTimelineLogFormatting.ResolvePhaseGroup(battleKey, item.Event);
        long groupSortKey;
        if (presentationOrder is not null
            && presentationOrder.TryGetValue(item.Event.Seq, out var rank))
        {
            groupSortKey = BattleTimelineLogFormatting.BuildSortKey(battleSeq, 0, rank.Priority);
            // The group index is zero-padded to two digits, so group 3 with label L gives
            // battleKey#03-L and keys sort as text.
            phaseItemKey = string.Create(CultureInfo.InvariantCulture, $"{battleKey}#{rank.GroupIndex:D2}-{phaseGroupLabel}");
        }
        else
            groupSortKey = BattleTimelineLogFormatting.BuildSortKey(
                battleSeq,
                fallbackPriority,
                item.Event.Seq);
        // Only a target on the AllyMain side counts as friendly for the damage highlight; any
        // other side, or a null target, is treated as enemy.
        var isPlayer = item.Event.Target?.Side == CombatantSide.AllyMain ? "friendly" : "enemy";
        item.Event.Tags.TryGetValue("damageState", out var damageState);
        var combatantBadgeLabel = BattleTimelineLogFormatting.ResolveTimelineCombatantBadge(
            segment.FleetId,
            item.Event);
        // Appends into TimelineItems capped at MaxTimelineEntries, grouped under the current
        // battle header and ordered by groupSortKey.
        AppendLogEntry(
            TimelineItems,
            LogEntryViewModel.Create(DateTimeOffset.Now, phaseLabel, line)
                .WithGroup(battleKey, battleHeader, battleTimeText, groupSortKey)
                .WithPhase(phaseItemKey, phaseGroupLabel, phaseLabel)
                .WithCombatantBadge(combatantBadgeLabel)
                .WithNameHighlights(BattleTimelineLogFormatting.BuildNameHighlights(item.Event, formatted))
                .WithDamageHighlight(isPlayer, formatted.DamageState),
            MaxTimelineEntries);
            // Passes the guard on, so liveness is checked again before fleet state changes.
            ApplyReleasedBattleEventFleetState(segment, item, liveGuard);
            SetStatus($"{segment.Kind} #{item.Event.Seq} 解放");
    }
}

public partial class MainWindow
{
    /// <summary>
    /// The enemy side is applied only once per segment LogId and only while EnableFutureCommsMember
    /// is off; the friendly side is applied on every call.
    /// </summary>
    private void ApplyReleasedLocalBattleProjection(
        BattleSegment segment,
        BattleProjection replayed,
        IReadOnlyList<BattleTimelineItem> releasedItems)
    {
        if (!settings.EnableFutureCommsMember
            && !string.Equals(
                localBattleEnemyProjectionAppliedLogId,
                segment.LogId,
                StringComparison.Ordinal))
        {
            ApplyEnemyProjectionState(replayed.State);
            localBattleEnemyProjectionAppliedLogId = segment.LogId;
        }

        ApplyReleasedFriendlyProjectionShips(
            replayed.State.FriendlyShips,
            FriendlyShipsWhenStarted,
            FriendlyShipsSnapshotAt,
            segment,
            releasedItems);
    }

    /// <summary>
    /// Restores the release-start roster before applying the projection, so ApplyFriendlyFleetState
    /// with preservePreviousRoster moves that roster into the previous field and the projection
    /// becomes current.
    /// </summary>
    private void ApplyReleasedFriendlyProjectionShips(
        IReadOnlyList<FriendlyShipState> projectionShips,
        IReadOnlyList<FriendlyShipState>? releaseStartShips,
        DateTimeOffset? releaseStartSnapshotAt,
        BattleSegment segment,
        IReadOnlyList<BattleTimelineItem>? timelineItems)
    {
        // An empty projection or no escort slots leaves the snapshot fields unchanged.
        if (projectionShips.Count == 0 || FriendlyEscortSlots.Count == 0)
            return;

        // A null start roster or timestamp falls back to the values saved in settings.
        FriendlyShipsWhenStarted = releaseStartShips ?? settings.FriendlyShipsWhenReleased;
        FriendlyShipsSnapshotAt = releaseStartSnapshotAt ?? settings.FriendlyShipsWhenReleasedAt;
        ApplyFriendlyFleetState(projectionShips, preservePreviousRoster: true);
        // With EnableFutureCommsMember on, the direct slot writes and HP replay below are skipped.
        if (settings.EnableFutureCommsMember)
            return;

        var slots = FriendlyEscortSlots;
        // Only the first five escort slots are written. With three projection ships and six slots,
        // slots 0 to 2 get ships, 3 and 4 are cleared, and slot 5 keeps its ship and status.
        for (var index = 0; index < slots.Count && index < projectionShips.Count && index < 5; index++)
            slots[index].Ship = projectionShips[index];
        for (var index = projectionShips.Count; index < slots.Count && index < 5; index++)
            slots[index].Ship = null;
        for (var index = 0; index < slots.Count && index < 5; index++)
            slots[index].Status = $"{segment.Kind}解放";

        // Replays HP from the released items so the newly assigned ships show damage already
        // taken.
        if (timelineItems is not null)
        {
            foreach (var item in timelineItems)
                UpdateFriendlySlotHp(item.Event);
        }

        // The combined display is redrawn once, after all slot changes.
        UpdateCombinedFleetDisplay();
    }

    /// <summary>
    /// With a guard, a stale item changes nothing. Otherwise the enemy hit display runs for event
    /// items, and friendly HP changes only for HpDelta items aimed at AllyMain.
    /// </summary>
    private void ApplyReleasedBattleEventFleetState(
        BattleSegment segment,
        BattleTimelineItem item,
        ActiveTimelineIdentity? liveGuard = null)
    {
        if (liveGuard is { } guard
            && !IsActiveTimelineItem(
                guard,
                segment,
                item,
                "fleet-event"))
        {
            return;
        }

        if (!settings.EnableFutureCommsMember)
            ApplyReleasedEnemyCombatShipState(segment, item);
        if (item.Kind != BattleTimelineItemKind.HpDelta)
            return;

        if (item.Event.Target?.Side == CombatantSide.AllyMain)
            UpdateFriendlySlotHp(item.Event);
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Only items of kind Event reach the enemy slots, so HpDelta items never flash an enemy slot.
    /// </summary>
    private void ApplyReleasedEnemyCombatShipState(BattleSegment? segment, BattleTimelineItem item)
    {
        if (item.Kind != BattleTimelineItemKind.Event)
            return;

        if (!TryResolveReleasedEnemyEscort(item.Event, out var escortSlot))
            return;

        // The status prefers a non-blank priorityName tag, then the segment kind, then the event
        // kind when no segment is given.
        var status = item.Event.Tags.TryGetValue("priorityName", out var priorityName)
                     && !string.IsNullOrWhiteSpace(priorityName)
            ? priorityName
            : segment?.Kind.ToString() ?? item.Event.Kind.ToString();
        ApplyEnemyEscortSlotStatus(escortSlot, status);
        BeginHitFlash(escortSlot);
        MarkEnemyShipHit(escortSlot);
        if (item.Event.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var damage))
        {
            AddDamageIndicator(escortSlot, damage, HitPopupDurationMs);
        }
        ApplyEnemyCombinedFleetGimmickHp(item.Event);
    }

    /// <summary>
    /// Tries the target's id and then its name against slot ids, case-insensitively, and only then
    /// the targetEnemyOrder tag; returns false with a null slot when none fits.
    /// </summary>
    private bool TryResolveReleasedEnemyEscort(BattleEvent battleEvent, out EscortSlotViewModel? escortSlot)
    {
        escortSlot = battleEvent.Target is null ? null : EnemyEscortSlots.FirstOrDefault(slot =>
            string.Equals(slot.Id, battleEvent.Target.Id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot.Id, battleEvent.Target.Name, StringComparison.OrdinalIgnoreCase));
        if (escortSlot is not null)
            return true;

        if (!battleEvent.Tags.TryGetValue("targetEnemyOrder", out var orderValue)
            || !int.TryParse(orderValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var order))
        {
            return false;
        }

        // A slot whose Order is 0 counts as position Index + 1. Several columns can share a
        // position, and the lowest Column wins. For example targetEnemyOrder 2 matches a slot with
        // Order 2, or one with Order 0 and Index 1.
        escortSlot = EnemyEscortSlots
            .Where(slot => (slot.Order == 0 ? slot.Index + 1 : slot.Order) == order)
            .OrderBy(slot => slot.Column)
            .FirstOrDefault();
        return escortSlot is not null;
    }

    /// <summary>
    /// Returns false and changes nothing unless gimmick state and its main escort slot exist and
    /// the event's isEnemyCombinedFleetGimmick tag equals true, compared case-insensitively.
    /// </summary>
    private bool ApplyEnemyCombinedFleetGimmickHp(BattleEvent battleEvent)
    {
        if (enemyCombinedFleetGimmickState is null
            || !battleEvent.Tags.TryGetValue("isEnemyCombinedFleetGimmick", out var markerValue)
            || !string.Equals(markerValue, "true", StringComparison.OrdinalIgnoreCase)
            || enemyCombinedFleetGimmickMainEscortSlot is null)
        {
            return false;
        }

        var gimmick = enemyCombinedFleetGimmickState;
        // The old max is kept so a new max shifts current HP by the same amount.
        var previousMaxHp = gimmick.MaxHp;
        var damage = battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDamage)
            ? parsedDamage
            : 0;
        if (battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            && int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
            && maxHp > 0)
        {
            gimmick.MaxHp = maxHp;
            // HP already lost is preserved: at 60 of 100, a new max of 120 gives 60 - 100 + 120 =
            // 80, floored at 0.
            gimmick.CurrentHp = Math.Max(0, gimmick.CurrentHp - previousMaxHp + maxHp);
        }
        if (battleEvent.Tags.TryGetValue("hpAfter", out var hpAfterValue)
            && int.TryParse(hpAfterValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hpAfter))
        {
            // hpAfter overrides current HP, clamped to 0 and to MaxHp; when MaxHp is 0 or less
            // only the floor applies. For example hpAfter 130 with max 120 gives 120.
            gimmick.CurrentHp = Math.Max(0, Math.Min(gimmick.MaxHp <= 0 ? hpAfter : gimmick.MaxHp, hpAfter));
        }

        // Cleared on every applied gimmick event.
        enemyCombinedFleetGimmickResetAfterInitialEvent = false;
        // The shown name prefers the Japanese name, then the English name, then the actor id, then
        // ?.
        UpdateEnemyGimmickSlotDisplay(
            enemyCombinedFleetGimmickMainEscortSlot,
            gimmick,
            JapaneseName(battleEvent.ActorJapaneseName, battleEvent.ActorEnglishName, battleEvent.ActorId, "?"));
        ApplyEnemyGimmickStatus(enemyCombinedFleetGimmickMainEscortSlot, battleEvent.Kind.ToString());
        BeginHitFlash(enemyCombinedFleetGimmickMainEscortSlot);
        MarkEnemyShipHit(enemyCombinedFleetGimmickMainEscortSlot);
        // A missing, unparsable or zero damage value skips only the popup; the flash and hit mark
        // still happen.
        if (damage > 0)
            AddDamageIndicator(enemyCombinedFleetGimmickMainEscortSlot, damage, HitPopupDurationMs);

        return true;
    }
}
