/*
 * Reflects one released battle event on the enemy escort slot it targets: slot status, hit flash
 * and hit mark, a damage popup when the damage tag parses, then the enemy combined-fleet gimmick
 * HP. An event whose target resolves to no enemy slot changes nothing.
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
    /// Overload taking a bare BattleEvent; it follows the same steps as the segment and
    /// timeline-item overload, but with no segment the status falls back straight to the event
    /// kind.
    /// </summary>
    private void ApplyReleasedEnemyCombatShipState(BattleEvent battleEvent)
    {
        if (!TryResolveReleasedEnemyEscort(battleEvent, out var escortSlot))
            return;

        // A non-blank priorityName tag wins; a missing or whitespace tag uses the name of
        // battleEvent.Kind.
        ApplyEnemyEscortSlotStatus(
            escortSlot,
            battleEvent.Tags.TryGetValue("priorityName", out var priorityName)
                && !string.IsNullOrWhiteSpace(priorityName)
                ? priorityName
                : battleEvent.Kind.ToString());
        BeginHitFlash(escortSlot);
        MarkEnemyShipHit(escortSlot);
        // The damage tag is parsed with the invariant culture, so "25" shows a popup of 25 while
        // "25.0" or a missing tag skips only the popup; the flash and hit mark above still happen.
        if (battleEvent.Tags.TryGetValue("damage", out var damageValue)
            && int.TryParse(damageValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var damage))
            AddDamageIndicator(escortSlot, damage, HitPopupDurationMs);

        // Runs after the escort slot update. It changes nothing unless the event is tagged as a
        // gimmick and gimmick state exists, and its bool result is ignored here.
        ApplyEnemyCombinedFleetGimmickHp(battleEvent);
    }
}
