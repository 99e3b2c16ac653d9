/*
 * Decides when to speak non-combat status lines and builds the language-model prompt for them.
 * NonCombatVoiceNarrationRules.Evaluate is called with each port snapshot. It compares the first
 * fleet's readiness and the set of idle expedition fleets with what it kept from the previous
 * call, and it returns only new announcements. NonCombatVoiceNarrationPromptBuilder turns a
 * request's subject and situation into the prompt, with a fixed temperature, token limit and
 * system prompt, and it sanitizes the model's reply. Disabling or suppressing narration resets the
 * kept state, so the next enabled call is treated as a first evaluation.
 */
using System.Text;

using KantaiCommsRoom.Windows.BattleVoice;

using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

internal static class NonCombatVoiceNarrationPromptBuilder
{
    internal const double Temperature = 0.85;
    internal const int MaxTokens = 64;

    internal const string SystemPrompt = "セリフ本文だけを日本語1文で出力してください。30文字程度、長くても36文字。説明・箇条書き・引用符・絵文字・改行は禁止。";

    public static string Build(NonCombatVoiceNarrationRequest request)
    {
        var builder = new StringBuilder();
        builder.Append("あなたは司令部付きの女性士官です。以下の状況について、提督に口頭報告してください。\n");
        builder.Append("対象：").Append(request.Subject).Append('\n');
        builder.Append("状況：").Append(request.Situation).Append('\n');
        // The prompt ends on the line label so the model continues with the spoken line itself.
        builder.Append("セリフ:");
        return builder.ToString();
    }

    public static string SanitizeLine(string raw) => VoiceLineSanitizer.Sanitize(raw, false);
}

/// <summary>
/// 港の状態スナップショットから、第1艦隊の出撃準備完了と第2〜4艦隊の遠征待機への
/// 変化を抽出し、読み上げ要求を作る。
/// </summary>
internal sealed class NonCombatVoiceNarrationRules
{
    internal static readonly TimeSpan StartupNarrationMuteWindow = TimeSpan.FromSeconds(60);

    private bool initialized;
    private bool firstFleetReadyActive;
    private DateTimeOffset? firstLivePortObservedAt;
    /// <summary>
    /// Comma-joined IDs of the idle fleet set last handled, such as "2,4"; empty means no set is
    /// being held back from repeating.
    /// </summary>
    private string announcedIdleExpeditionFleetKey = string.Empty;

    public IReadOnlyList<NonCombatVoiceNarrationRequest> Evaluate(NonCombatVoiceNarrationContext context)
    {
        if (context.AllowExpeditionIdleNarration)
        {
            // Recorded once and left untouched by Reset, so the startup mute window counts from
            // the first call that allowed expedition narration, not from each re-enable.
            firstLivePortObservedAt ??= context.Now;
        }

        if (!context.Enabled || context.Suppress)
        {
            Reset();
            return Array.Empty<NonCombatVoiceNarrationRequest>();
        }

        // Muted until a start time exists and for 60 seconds after it: first seen at 10:00:00, a
        // call at 10:00:59 is muted and one at 10:01:00 is not.
        bool startupMuted = firstLivePortObservedAt is not { } firstPortAt ||
            context.Now - firstPortAt < StartupNarrationMuteWindow;
        bool firstFleetReady = IsFirstFleetReady(context);
        int[] idleFleets = ResolveIdleExpeditionFleetIds(context).ToArray();
        string idleKey = string.Join(",", idleFleets);
        var requests = new List<NonCombatVoiceNarrationRequest>();
        if (!initialized)
        {
            initialized = true;
            // 初回評価では、第1艦隊の疲労回復が完了した場合だけ出撃準備を通知する。
            if (firstFleetReady && context.FirstFleetConditionRecoveryCompleted)
            {
                AddFirstFleetReadyRequest(requests, context, startupMuted);
            }
            AddIdleExpeditionRequestIfNeeded(requests, context, context.AllowExpeditionIdleNarration, idleFleets, idleKey, startupMuted);
            firstFleetReadyActive = firstFleetReady;
            return requests;
        }

        // Announces on a change from not ready to ready, and also on any call where the
        // recovery-completed flag is set while the fleet is ready.
        if (firstFleetReady &&
            (!firstFleetReadyActive || context.FirstFleetConditionRecoveryCompleted))
        {
            AddFirstFleetReadyRequest(requests, context, startupMuted);
        }

        AddIdleExpeditionRequestIfNeeded(requests, context, context.AllowExpeditionIdleNarration, idleFleets, idleKey, startupMuted);
        firstFleetReadyActive = firstFleetReady;
        return requests;
    }

    private void Reset()
    {
        initialized = false;
        firstFleetReadyActive = false;
        announcedIdleExpeditionFleetKey = string.Empty;
    }

    private void AddIdleExpeditionRequestIfNeeded(
        List<NonCombatVoiceNarrationRequest> requests,
        NonCombatVoiceNarrationContext context,
        bool allowNarration,
        IReadOnlyList<int> idleFleetIds,
        string currentIdleKey,
        bool startupMuted)
    {
        // An empty idle set clears the key, so the same fleets becoming idle again later are
        // announced afresh.
        if (idleFleetIds.Count == 0)
        {
            announcedIdleExpeditionFleetKey = string.Empty;
            return;
        }

        if (!allowNarration ||
            string.Equals(currentIdleKey, announcedIdleExpeditionFleetKey, StringComparison.Ordinal))
        {
            return;
        }

        // The key is stored even while muted, so a set first seen during startup is not announced
        // once the mute window ends.
        if (!startupMuted)
        {
            requests.Add(new NonCombatVoiceNarrationRequest(
                "遠征",
                FormatFleetSubjectList(context, idleFleetIds),
                "補給完了、遠征に出せます",
                $"{FormatFleetNameList(idleFleetIds)}は遠征待機中です。"));
        }
        // 同じ待機艦隊の組み合わせは、次に変化するまで重複して読み上げない。
        announcedIdleExpeditionFleetKey = currentIdleKey;
    }

    private static void AddFirstFleetReadyRequest(
        List<NonCombatVoiceNarrationRequest> requests,
        NonCombatVoiceNarrationContext context,
        bool startupMuted)
    {
        // 起動直後の抑止期間中は読み上げない。
        if (startupMuted)
        {
            return;
        }

        requests.Add(new NonCombatVoiceNarrationRequest(
            "出撃準備",
            FormatFleetSubject(context, 1),
            "出撃できます",
            $"{FleetFormat.ToFleetHeader(1)}は出撃可能です。"));
    }

    /// <summary>
    /// Ready means the first fleet has ships, is not on an expedition and has no pending fatigue
    /// recovery, and no ship is under repair, moderately damaged or short of supply.
    /// </summary>
    private static bool IsFirstFleetReady(NonCombatVoiceNarrationContext context)
    {
        var fleet = context.Snapshot.GetFleet(1);
        return fleet is not null &&
            fleet.Ships.Count > 0 &&
            fleet.Expedition is null &&
            !context.FirstFleetConditionRecoveryPending &&
            !fleet.Ships.Any(ship => context.Snapshot.IsShipUnderRepair(ship, context.Now)) &&
            !fleet.Ships.Any(ship => ship.IsModeratelyDamaged()) &&
            !fleet.Ships.Any(ship => ship.NeedsSupply());
    }

    /// <summary>
    /// 遠征中でなく、入渠中・補給不足の艦を含まない第2〜4艦隊を返す。
    ///
    /// * 連合艦隊編成中の第2艦隊は対象外にする。
    /// * 遊撃部隊は対象外にする。
    /// </summary>
    private static IEnumerable<int> ResolveIdleExpeditionFleetIds(NonCombatVoiceNarrationContext context)
    {
        // Fleets are checked in ID order, so the key and the spoken lists are always ascending.
        for (int fleetId = 2; fleetId <= 4; fleetId++)
        {
            var fleet = context.Snapshot.GetFleet(fleetId);
            if (fleet is null ||
                fleet.Ships.Count == 0 ||
                fleet.Expedition is not null ||
                fleet.Ships.Any(ship => context.Snapshot.IsShipUnderRepair(ship, context.Now)) ||
                fleet.Ships.Any(ship => ship.NeedsSupply()) ||
                IsFleetUnavailableForExpedition(fleetId, fleet, context.PlayerCombinedFleetType))
            {
                continue;
            }

            yield return fleetId;
        }
    }

    private static bool IsFleetUnavailableForExpedition(
        int fleetId,
        FleetSnapshot fleet,
        int playerCombinedFleetType)
    {
        // Any combined fleet type above zero excludes fleet 2 from the idle set.
        return (fleetId == 2 && playerCombinedFleetType > 0) ||
            FleetFormat.IsStrikingForce(fleetId, fleet);
    }

    private static string FormatFleetSubjectList(
        NonCombatVoiceNarrationContext context, IReadOnlyList<int> fleetIds)
    {
        return string.Join("、", fleetIds.Select(fleetId => FormatFleetSubject(context, fleetId)));
    }

    private static string FormatFleetNameList(IReadOnlyList<int> fleetIds)
    {
        return string.Join("、", fleetIds.Select(FleetFormat.ToFleetHeader));
    }

    private static string FormatFleetSubject(NonCombatVoiceNarrationContext context, int fleetId)
    {
        string label = FleetFormat.ToFleetHeader(fleetId);
        // 旗艦の読みがあればカタカナ化して使い、無ければ艦名を使う。
        var flagship = context.Snapshot.GetFleet(fleetId)?.Ships.FirstOrDefault();
        if (flagship is null)
        {
            return label;
        }
        // A roster ID missing from the map, or a blank reading, falls back to the ship's stored
        // name; if that is blank too, only the fleet label is returned.
        string? yomi = context.ShipYomiByRosterId.TryGetValue(flagship.RosterId, out var value) ? value : null;
        string shipSubject = string.IsNullOrWhiteSpace(yomi)
            ? flagship.Name
            : BattleTtsDirector.ToKatakana(yomi.Trim())!;
        if (!string.IsNullOrWhiteSpace(shipSubject))
        {
            return $"旗艦{shipSubject}の{label}";
        }
        return label;
    }
}
