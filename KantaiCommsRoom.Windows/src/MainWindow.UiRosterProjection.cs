/*
 * Maintains the friendly fleet shown on the battle display and the roster snapshot taken when a
 * release starts. ApplyFriendlyFleetState normalizes up to six ships and pushes them to the
 * battery estimator and combined-fleet slot. It then either starts the snapshot or replaces it,
 * optionally moving the old one into previousFriendlyShipsWhenStarted.
 * ShouldApplyFriendlyFleetState and StartFriendlyFleetRosterSnapshot gate replacements: ships need
 * known HP, and while the battle-spur authority flag is set, level comparisons through
 * num.Calculate decide whether the existing roster is kept. MatchFriendlyShipSlot maps a battle
 * event to a friendly slot by lane index or by ship id.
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
    private void ApplyFriendlyFleetState(
        IReadOnlyList<FriendlyShipState> ships,
        bool preservePreviousRoster = false)
    {
        // Checked on the raw list, so a rejected list leaves every slot and snapshot untouched.
        if (!ShouldApplyFriendlyFleetState(ships, preservePreviousRoster))
            return;

        var coldTag = pipeline.ResolveDefaultShipColdTag();
        // Only the first six ships are used, and each gets the pipeline's default cold tag when
        // its SideTag is null; with makes copies, so the caller's records keep their null tag.
        var normalized = ships
            .Take(6)
            .Select(ship => ship with { SideTag = ship.SideTag ?? coldTag })
            .ToList();
        if (normalized.Count == 0)
            return;

        var hasCombinedSeventhShip = normalized.Count >= 7;
        var other = hasCombinedSeventhShip ? normalized[6] : null;
        // The estimator gets the normalized list before the slot and snapshot updates.
        batteryEstimator.UpdateBattleShipState(normalized);
        CombinedFleetSlots[6].Ship = hasCombinedSeventhShip ? other : null;
        // The status is reset to No Data on every accepted apply.
        CombinedFleetSlots[6].Status = "No Data";
        UpdateCombinedFleetDisplay(false, false, hasCombinedSeventhShip);

        // Reset first so the flag only reports a previous roster captured by this call.
        friendlyShipsWhenPreviousChanged = false;
        // With no snapshot yet, StartFriendlyFleetRosterSnapshot builds one from ships with known
        // HP; otherwise the normalized list replaces it outright, without that HP filter.
        if (FriendlyShipsWhenStarted is null)
        {
            StartFriendlyFleetRosterSnapshot(normalized);
        }
        else
        {
            if (preservePreviousRoster)
            {
                // Keeps the replaced roster for later comparison; the flag is true only when there
                // was one to keep.
                previousFriendlyShipsWhenStarted = FriendlyShipsWhenStarted;
                friendlyShipsWhenPreviousChanged = previousFriendlyShipsWhenStarted is not null;
            }
            FriendlyShipsWhenStarted = normalized;
            FriendlyShipsSnapshotAt = DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// Decides whether a candidate roster may overwrite the displayed one, and writes every refusal
    /// with its reason to the debug log.
    /// </summary>
    internal bool ShouldApplyFriendlyFleetState(
        IReadOnlyList<FriendlyShipState> ships,
        bool preservePreviousRoster = false)
    {
        // Keeps only ships among the first six with known current HP and max HP above zero; for
        // example three ships whose max is 0 leave none and block the apply with reason UnknownHp.
        var normalized = ships
            .Take(6)
            .Where(ship => ship.Hp is { Current: not null, Max: > 0 })
            .ToList();
        if (normalized.Count == 0)
        {
            debugLogWriter?.Write(
                "battle-spur friendly-roster-apply-blocked",
                extra: new
                {
                    reason = "UnknownHp",
                    candidateCount = ships.Count,
                });
            return false;
        }

        // While the battle-spur authority is held, any candidate is refused unless the current
        // roster is the very list stored as FriendlyShipsWhenReleased in settings. The level
        // comparison only picks the logged reason: StaleLowerLevelEvidence when it says to keep
        // the authority roster, PresentationOnlyReference otherwise.
        if (hasBattleSpurFriendlyFleetAuthority
            && !ReferenceEquals(FriendlyShipsWhenStarted, settings.FriendlyShipsWhenReleased))
        {
            var candidateLevels = num.Calculate.GetShipLevels(ships.Take(6).Select(ship => ship.Lv));
            var authorityLevels = num.Calculate.GetShipLevels(FriendlyShipsWhenStarted!.Take(6).Select(ship => ship.Lv));
            var protectsAuthority = num.Calculate.ShouldKeepAuthorityFriendlyFleetState(
                candidateLevels,
                authorityLevels,
                settings.EnableFutureCommsMember,
                false);
            debugLogWriter?.Write(
                "battle-spur friendly-roster-apply-blocked",
                extra: new
                {
                    reason = protectsAuthority ? "StaleLowerLevelEvidence" : "PresentationOnlyReference",
                    candidateLevels,
                    authorityLevels,
                    futureCommsMemberEnabled = settings.EnableFutureCommsMember,
                    knownDockRosterAuthority = false,
                });
            return false;
        }

        return true;
    }

    /// <summary>
    /// Leaves a roster alone if at least one ship has known HP; otherwise adopts the roster saved
    /// in settings, with its saved timestamp, when HasUsableFriendlyRoster accepts it.
    /// </summary>
    internal void EnsureFriendlyFleetRosterSnapshot()
    {
        if (FriendlyShipsWhenStarted is not null
            && FriendlyShipsWhenStarted.Any(ship => ship.Hp is { Current: not null, Max: > 0 }))
            return;

        IReadOnlyList<FriendlyShipState>? candidate = settings.FriendlyShipsWhenReleased;
        if (HasUsableFriendlyRoster(candidate))
        {
            FriendlyShipsWhenStarted = candidate;
            FriendlyShipsSnapshotAt = settings.FriendlyShipsWhenReleasedAt;
        }
    }

    /// <summary>
    /// Creates the snapshot once from ships with known HP. Later it replaces the snapshot only
    /// under battle-spur authority, with the same ship count, and when the level check does not say
    /// to keep the existing roster.
    /// </summary>
    internal void StartFriendlyFleetRosterSnapshot(IReadOnlyList<FriendlyShipState> ships)
    {
        var snapshot = ships
            .Take(6)
            .Where(ship => ship.Hp is { Current: not null, Max: > 0 })
            .ToList();
        // An input with no ship of known HP never touches the snapshot.
        if (snapshot.Count == 0)
            return;

        if (FriendlyShipsWhenStarted is null)
        {
            FriendlyShipsWhenStarted = snapshot;
            FriendlyShipsSnapshotAt = DateTimeOffset.Now;
            return;
        }
        // Without authority, or when the filtered count differs, the existing snapshot stays; for
        // example a four-ship snapshot is not replaced by a three-ship one.
        if (!hasBattleSpurFriendlyFleetAuthority
            || FriendlyShipsWhenStarted.Count != snapshot.Count)
            return;

        var candidateLevels = num.Calculate.GetShipLevels(snapshot.Select(ship => ship.Lv));
        var authorityLevels = num.Calculate.GetShipLevels(FriendlyShipsWhenStarted.Select(ship => ship.Lv));
        if (num.Calculate.ShouldKeepAuthorityFriendlyFleetState(
                candidateLevels,
                authorityLevels,
                settings.EnableFutureCommsMember,
                false))
        {
            return;
        }

        // The replaced roster becomes the previous one, the flag is set and the timestamp moves to
        // now.
        previousFriendlyShipsWhenStarted = FriendlyShipsWhenStarted;
        FriendlyShipsWhenStarted = snapshot;
        FriendlyShipsSnapshotAt = DateTimeOffset.Now;
        friendlyShipsWhenPreviousChanged = true;
    }

    /// <summary>
    /// Returns null rather than guess when the event cannot be tied to exactly one slot.
    /// </summary>
    private EscortSlotViewModel? MatchFriendlyShipSlot(BattleEvent battleEvent)
    {
        var actorOrder = ParseFriendlyLaneIndex(battleEvent.Tags);
        // A positive lane index decides alone. Lane 7 is the main fleet flagship, and lanes from 1
        // upward index FriendlyEscortSlots from zero, so lane 3 gives FriendlyEscortSlots[2]. An
        // index past the list gives null without trying the actor key.
        if (actorOrder > 0)
        {
            if (actorOrder == 7)
                return MainFleetFlagshipSlot;

            var escortSlotIndex = actorOrder - 1;
            if (escortSlotIndex >= 0 && escortSlotIndex < FriendlyEscortSlots.Count)
                return FriendlyEscortSlots[escortSlotIndex];

            return null;
        }

        // Without a lane, the actor key must parse as an invariant-culture integer to compare with
        // slot ship ids.
        if (battleEvent.ActorKey is not { } actorKey
            || !int.TryParse(actorKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actorId))
        {
            return null;
        }

        var matches = new List<EscortSlotViewModel>();
        var flagshipSlot = MainFleetFlagshipSlot;
        if (flagshipSlot.Ship?.Id == actorId)
            matches.Add(flagshipSlot);
        matches.AddRange(mainFleetEscortSlots.Where(slot => slot.Ship?.Id == actorId));
        // Combined-fleet slots already in the list are not added again, so one slot found in more
        // than one collection counts once.
        matches.AddRange(combinerFlagshipSlots.Where(slot =>
            slot.Ship?.Id == actorId
            && !matches.Contains(slot)));
        matches.AddRange(combinerEscortSlots.Where(slot =>
            slot.Ship?.Id == actorId
            && !matches.Contains(slot)));

        // Two different slots holding the same ship id count as ambiguous and give null.
        return matches.Count == 1 ? matches[0] : null;
    }
}
