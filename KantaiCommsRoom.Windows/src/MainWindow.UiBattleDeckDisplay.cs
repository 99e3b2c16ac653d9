/*
 * Routes parsed battle events onto the slot view models of the main window's battle display, and
 * picks which friendly and enemy rosters the display shows. Tag strings such as enemyIndex,
 * targetEnemyOrder, damage, hpAfter and maxHp are parsed with the invariant culture. They pick a
 * slot, which is then flashed, marked hit, given new max or current HP and given a damage popup.
 * Enemy events pass through a chain of Try methods: max HP handling comes first and damage second,
 * and each returns true once the event is handled so the caller stops. A parallel chain repeats
 * these steps against separate isolated slots and gimmick state, and it runs only in Isolated
 * projection mode. Each combined-fleet gimmick HP change clears that chain's
 * reset-after-initial-event flag, and friendly damage selects a slot by lane before refreshing the
 * combined fleet display.
 */
using System.Globalization;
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
    /// Uses the start roster first, then the battle state memory, then the saved released roster.
    /// </summary>
    private IReadOnlyList<FriendlyShipState> FriendlyUIDisplayShips
        => FriendlyShipsWhenStarted ?? snapshotFriendlyBattleStateMemory ?? settings.FriendlyShipsWhenReleased;

    /// <summary>
    /// Present ships come first; the saved roster is used only under battle-spur authority; null
    /// when every source is empty.
    /// </summary>
    private IReadOnlyList<FriendlyShipState>? FriendlyShipNamesForReleased
    {
        get
        {
            // The Count > 0 pattern makes an empty present list fall through exactly like a null
            // one.
            if (FriendlyShipsWhenPresent is { Count: > 0 })
                return FriendlyShipsWhenPresent;
            if (hasBattleSpurFriendlyFleetAuthority && settings.FriendlyShipsWhenReleased is { Count: > 0 })
                return settings.FriendlyShipsWhenReleased;
            // The start roster is checked last here, while FriendlyUIDisplayShips checks it first.
            if (FriendlyShipsWhenStarted is { Count: > 0 })
                return FriendlyShipsWhenStarted;
            return null;
        }
    }

    /// <summary>
    /// The last combat list is used only when the setting is on and the list has ships; otherwise
    /// the start roster is returned as it is, which may itself be null.
    /// </summary>
    private IReadOnlyList<FriendlyShipState>? EnemyShipNamesForReleased
        => settings.EnableFutureCommsMember && lastCombatEtaPresent is { Count: > 0 }
            ? lastCombatEtaPresent
            : EnemyShipsWhenStarted;

    /// <summary>
    /// Marks one enemy slot as hit from the enemyIndex tag, flashing it, optionally setting its max
    /// HP and adding a damage popup; it does not touch current HP itself.
    /// </summary>
    private void ApplyEnemyDamageIfPresent(BattleEvent battleEvent)
    {
        // A tag of "3" gives 3; a missing tag or text such as "x" gives null, which the range
        // check below rejects.
        var index = battleEvent.Tags.TryGetValue("enemyIndex", out var enemyIndex)
                    && int.TryParse(enemyIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId)
            ? parsedId
            : (int?)null;
        // Only enemy indices 1 to 1000 are applied; a missing, unparsable or out-of-range index
        // leaves the slots unchanged.
        if (index is null || !(index >= 1 && index <= 1000))
            return;

        for (var i = 0; i < EnemyEscortSlots.Count; i++)
        {
            var slot = EnemyEscortSlots[i];
            // A slot matches by Order or by Index, 1-based against 0-based; only the first
            // matching slot is updated.
            if (slot.Order != index && slot.Index != index - 1)
                continue;

            // The flash starts before the slot is marked hit, and both run even when the event
            // carries no damage or maxHp tag.
            BeginHitFlash(slot);
            MarkEnemyShipHit(slot);
            // A missing, unparsable, zero or negative maxHp tag leaves MaxHp unchanged, even when
            // an estimated maximum exists for the target.
            if (
                battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
                && int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
                && maxHp > 0)
            {
                // An estimated max HP for the target takes priority over the tag's max HP.
                slot.MaxHp = enemyBattleShips.TryGetValue(battleEvent.Target.Id, out var estimatedShip) &&
                             estimatedShip.Hp.Max is { } estimatedMax
                    ? estimatedMax
                    : maxHp;
            }

            // Any parsed value, including zero or a negative number, is passed to the popup here,
            // unlike the friendly path, which requires positive damage.
            if (battleEvent.Tags.TryGetValue("damage", out var damageValue) &&
                int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var damage))
            {
                AddDamageIndicator(slot, damage, HitPopupDurationMs);
            }

            // Stops after the first matching slot, so a second slot with the same Order or Index
            // is never updated.
            break;
        }
    }

    /// <summary>
    /// Applies damage to a friendly main-fleet slot chosen by lane: lanes 1 to 6 map to escort
    /// slots 0 to 5, and lane 7 maps to the main fleet flagship slot.
    /// </summary>
    private void ApplyFriendlyDamageIfPresent(BattleEvent battleEvent)
    {
        var lane = ParseFriendlyLaneIndex(battleEvent.Tags);
        // Lane 0 passes this check but matches no slot, so for lane 0 only the combined display
        // refresh runs.
        if (lane is < 0 or > 7 || battleEvent.Target.Side != CombatantSide.AllyMain)
            return;

        int? damage = battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDamage)
                ? parsedDamage
                : null;
        int? hpBefore = battleEvent.Tags.TryGetValue("hpBefore", out var hpBeforeValue)
            && int.TryParse(hpBeforeValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHpBefore)
                ? parsedHpBefore
                : null;
        int? hpAfter = battleEvent.Tags.TryGetValue("hpAfter", out var hpAfterValue)
            && int.TryParse(hpAfterValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHpAfter)
                ? parsedHpAfter
                : null;
        // A maxHp tag of zero or less is treated as absent, so it reaches ApplyFriendlySlotDamage
        // as null.
        int? maxHp = battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            && int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMaxHp)
            && parsedMaxHp > 0
                ? parsedMaxHp
                : null;
        // The priorityName tag is preferred as the status label; without it the event kind's name
        // is used.
        var statusLabel = battleEvent.Tags.TryGetValue("priorityName", out var priorityName)
            ? priorityName
            : battleEvent.Kind.ToString();

        EscortSlotViewModel? slot = null;
        if (lane is >= 1 and <= 6)
        {
            var escortSlotIndex = lane - 1;
            // The bounds check guards against a short list: lane 6 with only four escort slots
            // finds no slot and falls through to the refresh.
            if (escortSlotIndex >= 0 && escortSlotIndex < FriendlyEscortSlots.Count)
                slot = FriendlyEscortSlots[escortSlotIndex];
        }
        else if (lane == 7)
        {
            slot = MainFleetFlagshipSlot;
        }

        if (slot is not null)
        {
            // A damage event is dropped when its actor ship id names another ship than the one in
            // the slot.
            if (!FriendlySlotMatchesBattleActorIdentity(slot, battleEvent))
                return;

            // HP is applied before the status label, and the flash and popup follow only when
            // damage parsed as greater than zero; a null or zero damage skips both.
            ApplyFriendlySlotDamage(slot, hpAfter, maxHp, damage);
            ApplyFriendlySlotStatus(slot, statusLabel);
            if (damage is > 0)
                BeginHitFlash(slot);
            if (damage is > 0)
                AddDamageIndicator(slot, damage.Value, HitPopupDurationMs);
        }

        // This refresh runs for every event that passes the lane and side checks, except the ones
        // dropped by the identity mismatch above.
        UpdateCombinedFleetDisplay(false, false, false);
    }

    /// <summary>
    /// Counts as a match when the slot is empty or the actor ship id is missing or unparsable; only
    /// an id present on both sides can cause a mismatch.
    /// </summary>
    private static bool FriendlySlotMatchesBattleActorIdentity(
        EscortSlotViewModel slot,
        BattleEvent battleEvent)
    {
        // An empty slot accepts any event.
        if (slot.Ship is not { } ship)
            return true;
        // An empty string or non-numeric actor id is treated the same as a missing one.
        if (battleEvent.ActorShipId is not { Length: > 0 } actorShipIdText
            || !int.TryParse(actorShipIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actorShipId))
        {
            return true;
        }
        return ship.Id == actorShipId;
    }

    /// <summary>
    /// A max HP change tries the gimmick, then the regular slot; damage tries main slots, then the
    /// combined gimmick.
    /// </summary>
    private void UpdateEnemyFleetForDamage(BattleEvent battleEvent, bool isMaxHpChange = false)
    {
        // A max HP event goes to the gimmick handler first so that a combined-fleet gimmick is not
        // treated as a regular slot.
        if (isMaxHpChange)
        {
            if (TryUpdateEnemyMaxHpForGimmick(battleEvent))
                return;
            if (TryUpdateEnemyMaxHp(battleEvent))
                return;
        }

        // A max HP event that neither handler accepts still reaches the damage path and can flash
        // and mark a slot.
        if (TryApplyEnemyMainDamage(battleEvent))
            return;

        TryApplyEnemyCombinedDamage(battleEvent);
    }

    private bool TryUpdateEnemyMaxHpForGimmick(BattleEvent battleEvent)
    {
        // The gimmick is updated only when its state exists, the marker tag equals "true" in any
        // letter case and maxHp parses to a positive number.
        if (enemyCombinedFleetGimmickState is null
            || !battleEvent.Tags.TryGetValue("isEnemyCombinedFleetGimmick", out var markerValue)
            || !string.Equals(markerValue, "true", StringComparison.OrdinalIgnoreCase)
            || !battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            || !int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
            || maxHp <= 0)
        {
            return false;
        }

        var gimmick = enemyCombinedFleetGimmickState;
        var previousMaxHp = gimmick.MaxHp;
        gimmick.MaxHp = maxHp;
        // Shifts current HP by the change in max HP, floored at zero: 80 to 60 with current 30
        // gives 10.
        gimmick.CurrentHp = Math.Max(0, gimmick.CurrentHp - previousMaxHp + maxHp);
        // Clearing this flag records that the gimmick has seen a real update after its initial
        // event.
        enemyCombinedFleetGimmickResetAfterInitialEvent = false;
        // The display name comes from the actor's Japanese name, English name or id, with "?" as
        // the last choice.
        UpdateEnemyGimmickSlotDisplay(
            enemyCombinedFleetGimmickMainEscortSlot,
            gimmick,
            JapaneseName(battleEvent.ActorJapaneseName, battleEvent.ActorEnglishName, battleEvent.ActorId, "?"));
        return true;
    }

    private bool TryUpdateEnemyMaxHp(BattleEvent battleEvent)
    {
        if (!battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            || !int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
            || maxHp <= 0)
        {
            return false;
        }

        // The ship record is updated only when it already exists; the slot is then looked up
        // separately.
        var actorKey = battleEvent.ActorKey ?? battleEvent.Target.Id;
        if (enemyBattleShips.TryGetValue(actorKey, out var ship))
        {
            // Replaces the stored entry with a copy carrying the new maximum; the current HP in
            // the record is left as it was.
            enemyBattleShips[actorKey] = ship with
            {
                Hp = ship.Hp with { Max = maxHp },
            };
        }

        EscortSlotViewModel? matchedSlot = null;
        // Orders are accepted from 1 to 12; otherwise the lookup falls back to an exact id or name
        // match, which is case-sensitive here.
        if (battleEvent.Tags.TryGetValue("targetEnemyOrder", out var enemyIndexValue)
            && int.TryParse(enemyIndexValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var enemyIndex)
            && enemyIndex is >= 1 and <= 12)
        {
            // An Order of 0 counts as unset, so the 0-based Index plus one is used: a slot with
            // Index 2 and Order 0 matches order 3.
            matchedSlot = EnemyEscortSlots.FirstOrDefault(slot =>
                (slot.Order == 0 ? slot.Index + 1 : slot.Order) == enemyIndex);
        }

        matchedSlot ??= EnemyEscortSlots.FirstOrDefault(slot =>
            string.Equals(slot.Id, battleEvent.Target.Id, StringComparison.Ordinal) ||
            string.Equals(slot.Id, battleEvent.Target.Name, StringComparison.Ordinal));

        // Returning false sends the event on to the damage path in UpdateEnemyFleetForDamage.
        if (matchedSlot is null)
            return false;

        matchedSlot.MaxHp = maxHp;
        return true;
    }

    /// <summary>
    /// Finds the enemy slot by targetEnemyOrder (1 to 12) or by an exact id or name match, using
    /// the same lookup as TryUpdateEnemyMaxHp, and records a hit without changing HP values.
    /// </summary>
    private bool TryApplyEnemyMainDamage(BattleEvent battleEvent)
    {
        EscortSlotViewModel? matchedSlot = null;
        if (battleEvent.Tags.TryGetValue("targetEnemyOrder", out var enemyIndexValue)
            && int.TryParse(enemyIndexValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var enemyIndex)
            && enemyIndex is >= 1 and <= 12)
        {
            matchedSlot = EnemyEscortSlots.FirstOrDefault(slot =>
                (slot.Order == 0 ? slot.Index + 1 : slot.Order) == enemyIndex);
        }

        matchedSlot ??= EnemyEscortSlots.FirstOrDefault(slot =>
            string.Equals(slot.Id, battleEvent.Target.Id, StringComparison.Ordinal) ||
            string.Equals(slot.Id, battleEvent.Target.Name, StringComparison.Ordinal));

        if (matchedSlot is null)
            return false;

        MarkEnemyShipHit(matchedSlot);
        BeginHitFlash(matchedSlot);
        // A damage tag that fails to parse still leaves the slot marked and flashed; only the
        // popup is skipped.
        if (battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var damage))
        {
            AddDamageIndicator(matchedSlot, damage, HitPopupDurationMs);
        }

        return true;
    }

    /// <summary>
    /// Returns true whenever the marker and main slot exist, even with no gimmick state, so the
    /// caller treats the event as handled.
    /// </summary>
    private bool TryApplyEnemyCombinedDamage(BattleEvent battleEvent)
    {
        if (!battleEvent.Tags.TryGetValue("isEnemyCombinedFleetGimmick", out var markerValue)
            || !string.Equals(markerValue, "true", StringComparison.OrdinalIgnoreCase)
            || enemyCombinedFleetGimmickMainEscortSlot is null)
        {
            return false;
        }

        // Without gimmick state nothing is displayed, yet the method still returns true.
        if (enemyCombinedFleetGimmickState is { } ghost)
        {
            // A missing or unparsable damage tag counts as 0, which suppresses the popup below.
            var damage = battleEvent.Tags.TryGetValue("damage", out var damageValue)
                && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDamage)
                    ? parsedDamage
                    : 0;
            if (battleEvent.Tags.TryGetValue("hpAfter", out var hpAfterValue)
                && int.TryParse(hpAfterValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hpAfter))
            {
                // Clamps hpAfter to the range 0 to MaxHp: with MaxHp 50, hpAfter 70 gives 50 and
                // hpAfter -5 gives 0; with MaxHp 0 or less only the floor of 0 applies.
                ghost.CurrentHp = Math.Max(0, Math.Min(ghost.MaxHp <= 0 ? hpAfter : ghost.MaxHp, hpAfter));
                enemyCombinedFleetGimmickResetAfterInitialEvent = false;
                UpdateEnemyGimmickSlotDisplay(
                    enemyCombinedFleetGimmickMainEscortSlot,
                    ghost,
                    JapaneseName(battleEvent.ActorJapaneseName, battleEvent.ActorEnglishName, battleEvent.ActorId, "?"));
            }
            // The status and flash are applied even when hpAfter is missing and the current HP was
            // left unchanged.
            ApplyEnemyGimmickStatus(enemyCombinedFleetGimmickMainEscortSlot, battleEvent.Kind.ToString());
            BeginHitFlash(enemyCombinedFleetGimmickMainEscortSlot);
            if (damage > 0)
            {
                AddDamageIndicator(enemyCombinedFleetGimmickMainEscortSlot, damage, HitPopupDurationMs);
            }
        }

        return true;
    }

    /// <summary>
    /// Used only in Isolated mode; detection flag damage is ignored.
    /// </summary>
    private void UpdateIsolatedEnemyForDamage(BattleEvent battleEvent, bool isMaxHpChange = false)
    {
        // In any other projection mode the call does nothing, so callers can invoke it for every
        // event.
        if (currentBattleProjectionMode != BattleProjectionMode.Isolated)
            return;
        if (battleEvent.IsDetectionFlagDamage)
            return;

        if (isMaxHpChange)
        {
            if (TryUpdateIsolatedEnemyMaxHpForGimmick(battleEvent))
                return;
            if (TryUpdateIsolatedEnemyMaxHp(battleEvent))
                return;
        }

        if (TryApplyIsolatedEnemyMainDamage(battleEvent))
            return;
        TryApplyIsolatedEnemyCombinedDamage(battleEvent);
    }

    /// <summary>
    /// Mirrors TryUpdateEnemyMaxHpForGimmick, but works on the isolated gimmick state, flag and
    /// display slot.
    /// </summary>
    private bool TryUpdateIsolatedEnemyMaxHpForGimmick(BattleEvent battleEvent)
    {
        if (isolatedEnemyCombinedFleetGimmickState is null
            || !battleEvent.Tags.TryGetValue("isEnemyCombinedFleetGimmick", out var markerValue)
            || !string.Equals(markerValue, "true", StringComparison.OrdinalIgnoreCase)
            || !battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            || !int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
            || maxHp <= 0)
        {
            return false;
        }

        var gimmick = isolatedEnemyCombinedFleetGimmickState;
        var previousMaxHp = gimmick.MaxHp;
        gimmick.MaxHp = maxHp;
        // Raising the maximum from 100 to 120 with current HP 40 gives 60.
        gimmick.CurrentHp = Math.Max(0, gimmick.CurrentHp - previousMaxHp + maxHp);
        isolatedEnemyCombinedFleetGimmickResetAfterInitialEvent = false;
        UpdateIsolatedEnemyGimmickSlotDisplay(
            isolatedEnemyCombinedFleetGimmickMainEscortSlot,
            gimmick,
            JapaneseName(battleEvent.ActorJapaneseName, battleEvent.ActorEnglishName, battleEvent.ActorId, "?"));
        return true;
    }

    private bool TryUpdateIsolatedEnemyMaxHp(BattleEvent battleEvent)
    {
        // Unlike the non-isolated path, the slot is found only by order, with no id or name
        // lookup, and an empty slot (no ship) is rejected.
        var order = ParseFirstEnemyOrder(battleEvent.Tags);
        if (!order.HasValue
            || !TryGetIsolatedEnemySlot(order.Value, out var slot)
            || slot.Ship is not { } ship)
        {
            return false;
        }

        if (!battleEvent.Tags.TryGetValue("maxHp", out var maxHpValue)
            || !int.TryParse(maxHpValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxHp)
            || maxHp <= 0)
        {
            return false;
        }

        // The ship record is written under the slot id and not the actor key, so a ship missing
        // from enemyBattleShips gets added.
        enemyBattleShips[slot.Id] = ship with { Hp = ship.Hp with { Max = maxHp } };
        // The slot's max HP is set only after the ship record has been written, and the current HP
        // is left as it is.
        slot.MaxHp = maxHp;
        return true;
    }

    private bool TryApplyIsolatedEnemyMainDamage(BattleEvent battleEvent)
    {
        var order = ParseFirstEnemyOrder(battleEvent.Tags);
        // With no order or no isolated slot for it, the event goes on to the combined gimmick
        // handler.
        if (!order.HasValue || !TryGetIsolatedEnemySlot(order.Value, out var slot))
            return false;

        MarkEnemyShipHit(slot);
        BeginHitFlash(slot);
        // The popup receives any parsed damage value, including zero.
        if (battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var damage))
        {
            AddDamageIndicator(slot, damage, HitPopupDurationMs);
        }

        return true;
    }

    /// <summary>
    /// Applies hpAfter clamped to 0..MaxHp; the popup is shown only for positive damage.
    /// </summary>
    private bool TryApplyIsolatedEnemyCombinedDamage(BattleEvent battleEvent)
    {
        // Unlike the non-isolated version, missing gimmick state makes this return false, so the
        // event counts as unhandled.
        if (!battleEvent.Tags.TryGetValue("isEnemyCombinedFleetGimmick", out var markerValue)
            || !string.Equals(markerValue, "true", StringComparison.OrdinalIgnoreCase)
            || isolatedEnemyCombinedFleetGimmickMainEscortSlot is null
            || isolatedEnemyCombinedFleetGimmickState is not { } ghost)
        {
            return false;
        }

        var damage = battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDamage)
                ? parsedDamage
                : 0;
        if (battleEvent.Tags.TryGetValue("hpAfter", out var hpAfterValue)
            && int.TryParse(hpAfterValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hpAfter))
        {
            ghost.CurrentHp = Math.Max(0, Math.Min(ghost.MaxHp <= 0 ? hpAfter : ghost.MaxHp, hpAfter));
            isolatedEnemyCombinedFleetGimmickResetAfterInitialEvent = false;
            UpdateIsolatedEnemyGimmickSlotDisplay(
                isolatedEnemyCombinedFleetGimmickMainEscortSlot,
                ghost,
                JapaneseName(battleEvent.ActorJapaneseName, battleEvent.ActorEnglishName, battleEvent.ActorId, "?"));
        }

        // The status and flash run whether or not hpAfter was present.
        ApplyEnemyGimmickStatus(isolatedEnemyCombinedFleetGimmickMainEscortSlot, battleEvent.Kind.ToString());
        BeginHitFlash(isolatedEnemyCombinedFleetGimmickMainEscortSlot);
        if (damage > 0)
            AddDamageIndicator(isolatedEnemyCombinedFleetGimmickMainEscortSlot, damage, HitPopupDurationMs);
        return true;
    }
}
