/*
 * Turns battle segments and sortie events into timeline and narration entries, and updates ship
 * rows' banners and status icons as battle damage is replayed. The entries of one battle share a
 * group key and a header. Their sort keys combine the battle sequence, a phase priority and an
 * item sequence, so result lines (priority 98) follow the battle phases. A battle or night-battle
 * response drains the active live release session before the next battle is shown. Any other
 * boundary response goes to the response-boundary flush.
 */
using System.Globalization;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Windows.Browser;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Adds one battle-result line (rank, enemy, heavy damage, MVP, drop) to the battle's group in
    /// the timeline. It runs on a pool thread, so the row is built on the dispatcher.
    /// </summary>
    private async Task AppendBattleResultTimelineItemAsync(
        BattleTimelineItem item,
        int battleSeq,
        int fleetId,
        string battleKey,
        string battleHeader,
        string battleTimeText,
        string? enemyFleetName,
        IReadOnlyList<string> mvpShipNames,
        string? mvpShipText,
        string? dropName,
        CancellationToken cancellationToken)
    {
        var tags = item.Event.Tags;
        tags.TryGetValue("info", out var text);
        tags.TryGetValue("resultPart", out var part);
        // A result item without an info tag adds nothing to the timeline.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            RemovePlaceholder(TimelineItems);
            // Phase 98 sorts the result lines after every battle phase of the same group.
            var entry = LogEntryViewModel.Create(DateTimeOffset.Now, "結果", text)
                .WithGroup(battleKey, battleHeader, battleTimeText, BattleTimelineLogFormatting.BuildSortKey(battleSeq, 98, item.Seq))
                .WithPhase(string.Create(CultureInfo.InvariantCulture, $"{battleKey}#98-結果"), "戦闘結果", "結果");
            if (fleetId > 0)
            {
                // A fleet id of 0 or below means no known fleet, so the entry gets no badge.
                entry.WithCombatantBadge(FleetFormat.ToFleetBadgeHeader(fleetId));
            }

            // Only the name the line is about is coloured: MVP names as friendly, the enemy fleet
            // name as enemy, a dropped ship as friendly. Other parts, or a missing name, get no
            // highlight.
            IEnumerable<LogNameHighlight> highlights = part switch
            {
                "mvp" => mvpShipNames.Select(static name => new LogNameHighlight(name, LogCombatantTextSide.Friendly)),
                "enemy" when !string.IsNullOrWhiteSpace(enemyFleetName) => [new LogNameHighlight(enemyFleetName, LogCombatantTextSide.Enemy)],
                "drop" when !string.IsNullOrWhiteSpace(dropName) => [new LogNameHighlight(dropName, LogCombatantTextSide.Friendly)],
                _ => [],
            };
            entry.WithNameHighlights(highlights);
            // Set to the timeline channel alone, so the result line stays out of the narration
            // panel.
            entry.Channels = LogChannel.FleetTimeline;
            AppendLogEntry(TimelineItems, entry, MaxTimelineEntries);
        }, DispatcherPriority.Background, cancellationToken);
    }

    private LogEntryViewModel CreateBattleTimelineItemLog(
        BattleSegment segment,
        BattleTimelineItem item,
        int battleSeq,
        string battleKey,
        string battleHeader,
        string battleTimeText,
        BattleEvent battleEvent,
        IReadOnlyDictionary<int, (int FlatIndex, int PhaseGroupIndex)>? presentationOrder)
    {
        var formatted = FormatBattleTimelineLine(segment, battleEvent);
        var line = formatted.Line;
        battleTimelineFlowLogWriter?.WriteUiAppend(segment, item, line);
        var (phaseItemKey, phaseGroupLabel, phaseLabel, fallbackPriority) =
            BattleTimelineLogFormatting.ResolvePhaseGroup(battleKey, battleEvent, segment.ResponseKind);
        long groupSortKey;
        // When a presentation order covers this event, it replaces the phase priority. Every event
        // then sorts by its flat index under priority 0, and the phase key takes the two-digit
        // group index, e.g. group index 3 gives "{battleKey}#03-{label}". Without a covering
        // order, the fallback priority and the event's own Seq decide.
        if (presentationOrder is not null
            && presentationOrder.TryGetValue(battleEvent.Seq, out var rank))
        {
            groupSortKey = BattleTimelineLogFormatting.BuildSortKey(battleSeq, 0, rank.FlatIndex);
            phaseItemKey = string.Create(CultureInfo.InvariantCulture, $"{battleKey}#{rank.PhaseGroupIndex:D2}-{phaseGroupLabel}");
        }
        else
            groupSortKey = BattleTimelineLogFormatting.BuildSortKey(
                battleSeq,
                fallbackPriority,
                battleEvent.Seq);
        // An event without a target, or with a non-friendly target, is coloured as enemy damage.
        var targetSide = battleEvent.Target?.Side == CombatantSide.Friendly ? "friendly" : "enemy";
        var combatantBadgeLabel = BattleTimelineLogFormatting.ResolveTimelineCombatantBadge(
            segment.FleetId,
            battleEvent);
        var entry = LogEntryViewModel.Create(DateTimeOffset.Now, phaseLabel, line)
            .WithGroup(battleKey, battleHeader, battleTimeText, groupSortKey)
            .WithPhase(phaseItemKey, phaseGroupLabel, phaseLabel)
            .WithCombatantBadge(combatantBadgeLabel)
            .WithNameHighlights(BattleTimelineLogFormatting.BuildNameHighlights(battleEvent, formatted))
            .WithDamageHighlight(targetSide, formatted.DamageState);
        entry.Channels = LogChannel.FleetTimeline;
        return entry;
    }

    /// <summary>
    /// The header of a battle's log group: 演習 or the map and node when a sortie is known, then
    /// the player's fleet, e.g. "1-1 Aマス 第1艦隊".
    /// </summary>
    private string BuildBattleGroupHeader(BattleSegment segment)
    {
        var parts = new List<string>();
        var voyage = latestActiveVoyage;
        // A practice response is headed 演習 even while a sortie voyage is known, and it takes no
        // map or node.
        if (segment.ResponseKind.StartsWith("api_req_practice/", StringComparison.Ordinal))
        {
            parts.Add("演習");
        }
        else if (voyage is not null)
        {
            if (!string.IsNullOrWhiteSpace(voyage.MapText))
            {
                parts.Add(voyage.MapText);
            }

            // Only the voyage's last node names where the battle takes place. A node number of 0,
            // or no nodes at all, adds no node label.
            if (voyage.Nodes.LastOrDefault() is { NodeNo: > 0 } node)
            {
                parts.Add(SortieNodeHintFormatter.FormatNodeLabel(node));
            }
        }

        if (segment.FleetId > 0)
        {
            // A combined fleet shows its type name instead of the fleet number, e.g. type 2 gives
            // 水上打撃部隊; an unknown type above 0 gives 連合艦隊.
            parts.Add(segment.PlayerCombinedFleetType > 0
                ? FleetFormat.ToCombinedFleetHeader(segment.PlayerCombinedFleetType)
                : FleetFormat.ToFleetHeader(segment.FleetId));
        }

        // When neither practice, a voyage nor a fleet is known, the header is the plain 戦闘.
        return parts.Count == 0 ? "戦闘" : string.Join(" ", parts);
    }

    private void CancelTimelineReleases()
    {
        // A snapshot is iterated, so the collection can change while the sources are cancelled
        // without breaking the loop.
        foreach (var cancellationSource in timelineCancellationSources.ToArray())
        {
            try
            {
                cancellationSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already finished and disposed by its own release.
            }
        }
    }

    /// <summary>
    /// Closes the live timeline session at a battle boundary. A new battle or night battle drains
    /// the running segment first; result, next-node and port responses go through
    /// FlushBattleTimelineAtResponseBoundaryAsync.
    /// </summary>
    private async Task ReleaseActiveTimelineSessionAtBattleBoundaryAsync(
        ResponseClassification classification,
        long receivedTimestamp)
    {
        // Result, next-node and port responses take the flush path instead of the segment drain
        // below.
        if (classification.Kind is not (KancolleResponseKind.Battle or KancolleResponseKind.NightBattle))
        {
            await FlushBattleTimelineAtResponseBoundaryAsync(classification, receivedTimestamp);
            return;
        }

        BattleTimelineLiveReleaseSession? session;
        // The reference is read under its gate and used outside it, so the await below holds no
        // lock.
        lock (timelineReleaseSessionGate)
        {
            session = activeTimelineReleaseSession;
        }

        // With no live session there is nothing to drain.
        if (session is null)
        {
            return;
        }

        battleTimelineFlowLogWriter?.WriteBoundaryFlush(
            session.BattleId,
            session.SegmentId,
            classification.Kind.ToString());
        // The close reason comes from the session and the incoming response kind, so a battle and
        // a night battle can close the segment differently.
        session.ReleaseSegmentCloseDrain(
            receivedTimestamp,
            SegmentCloseReason(session, classification.Kind),
            classification.Kind.ToString());
        // Waits for the UI side of the drain to finish and resumes on the captured context, so the
        // caller continues only after the drained items were handed to the UI.
        await session.UiDrainCompletion.ConfigureAwait(true);
    }

    /// <summary>
    /// The damage label for a ship's hit points during replay: 大破 at 25% or less, 中破 at 50% or
    /// less, 小破 at 75% or less. A sunk ship (0) keeps the previous text.
    /// </summary>
    private static string BuildBattleDamageWarning(int hp, int maxHp, string previous)
    {
        // With no max HP, or a sunk ship at hp 0 or below, the previous text is returned
        // unchanged.
        if (maxHp <= 0 || hp <= 0)
        {
            return previous;
        }

        // For example, 10 of 40 HP gives 0.25 and 大破, 21 of 40 gives 0.525 and 小破, and anything
        // above 75% clears the label.
        var ratio = (double)hp / maxHp;
        return ratio switch
        {
            <= 0.25 => "大破",
            <= 0.5 => "中破",
            <= 0.75 => "小破",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// A moderately or heavily damaged ship shows its damaged banner, as the game does.
    /// </summary>
    private void ApplyReleasedBattleBannerPath(int fleetIndex, int slot, ShipRowViewModel ship, int hp)
    {
        // A ship without a banner path, or without a max HP, is left as it is.
        if (string.IsNullOrWhiteSpace(ship.BannerPath) || ship.MaxHp <= 0)
        {
            return;
        }

        // Half HP or less counts as damaged, so 20 of 40 is damaged and 21 of 40 is not.
        var damaged = hp * 2 <= ship.MaxHp;
        // The swap runs both ways, so an HP above half again restores the undamaged path.
        var bannerPath = damaged
            ? ship.BannerPath.Replace("/banner/", "/banner_dmg/", StringComparison.Ordinal)
            : ship.BannerPath.Replace("/banner_dmg/", "/banner/", StringComparison.Ordinal);
        // When the path is unchanged, the image lookup and the log line are skipped.
        if (string.Equals(bannerPath, ship.BannerPath, StringComparison.Ordinal))
        {
            return;
        }

        ship.BannerPath = bannerPath;
        // An image not cached yet keeps the current banner until the cache refresh fills it.
        ship.BannerImageSource = ResolveShipBannerSource(bannerPath) ?? ship.BannerImageSource;
        Log.Debug("戦闘中バナー更新: fleet={Fleet} slot={Slot} hp={Hp}", fleetIndex, slot, hp);
    }

    private void ApplyReleasedBattleStatusIcon(int fleetIndex, int slot, ShipRowViewModel ship, int hp)
    {
        // Uses the same bands as BuildBattleDamageWarning, but hp 0 still falls into heavy damage.
        // With no max HP the icon is cleared.
        ShipStatusIcon? icon = ship.MaxHp <= 0 ? null : ((double)hp / ship.MaxHp) switch
        {
            <= 0.25 => ShipStatusIcon.HeavyDamage,
            <= 0.5 => ShipStatusIcon.ModerateDamage,
            <= 0.75 => ShipStatusIcon.LightDamage,
            _ => null,
        };
        ship.StatusIconKind = icon;
        // When gameImages is null, the icon source is cleared although the icon kind stays set.
        ship.StatusIconSource = icon is { } kind ? gameImages?.ResolveShipStatusIcon(kind) : null;
        Log.Debug("戦闘中状態アイコン更新: fleet={Fleet} slot={Slot} icon={Icon}", fleetIndex, slot, icon);
    }

    /// <summary>
    /// Announces a cleared map gimmick once per sortie, as a narration line and a toast.
    /// </summary>
    private void NotifyGimmickCleared(VoyageRecord? voyage)
    {
        // Only the first call after the flag is cleared announces; every later call returns here.
        if (sortieGimmickAnnounced)
        {
            return;
        }

        sortieGimmickAnnounced = true;
        // A voyage without map text, or no voyage, gives just "ギミック解除を確認しました".
        var map = string.IsNullOrWhiteSpace(voyage?.MapText) ? string.Empty : $"{voyage!.MapText} ";
        var text = $"{map}ギミック解除を確認しました";
        AppendNarrationLine(DateTimeOffset.Now, "ギミック", text);
        ShowToast("ギミック解除", text);
    }

    private void AppendAirRaidBattleSummary(DestructionBattleSummary raid)
    {
        // Any kind outside 1 to 4 is shown as 結果不明.
        var damage = raid.LostKind switch
        {
            1 => "資源に損害",
            2 => "資源と基地航空隊に損害",
            3 => "基地航空隊に損害",
            4 => "損害なし",
            _ => "結果不明",
        };
        // Each base shows hp/max when a max exists at the same index, and hp alone otherwise. For
        // example, hps [200, 150] with maxes [200] give "200/200 150".
        var bases = raid.BaseHps
            .Select((hp, index) => index < raid.BaseMaxHps.Count ? $"{hp}/{raid.BaseMaxHps[index]}" : hp.ToString(CultureInfo.InvariantCulture))
            .ToArray();
        // When there are no bases, the parenthesised durability part is left out.
        var text = bases.Length == 0
            ? $"基地空襲: {damage}"
            : $"基地空襲: {damage} (基地耐久 {string.Join(" ", bases)})";
        AppendNarrationLine(DateTimeOffset.Now, "空襲", text);
    }

    private void ReserveSortieStartGroupSeq()
    {
        // The sequence is taken when the map-start response arrives, so the sortie group keeps its
        // place even if other groups reserve sequences before the start marker is added.
        reservedSortieStartGroupSeq = ReserveLogGroupSequence();
    }

    /// <summary>
    /// Opens a sortie in the timeline, under the group sequence reserved by the map-start response
    /// when there is one.
    /// </summary>
    private void AppendSortieStartMarker()
    {
        RemovePlaceholder(TimelineItems);
        // A reserved sequence is used once and then cleared; without one, a fresh sequence is
        // taken now.
        var seq = reservedSortieStartGroupSeq ?? ReserveLogGroupSequence();
        reservedSortieStartGroupSeq = null;
        var now = DateTimeOffset.Now;
        var key = string.Create(CultureInfo.InvariantCulture, $"sortie-{seq}");
        var timeText = now.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        var entry = LogEntryViewModel.Create(now, "出撃", "出撃開始")
            .WithGroup(key, SortieNodeHintFormatter.FormatStatus(latestActiveVoyage, true), timeText, BattleTimelineLogFormatting.BuildSortKey(seq, -1, 0))
            .WithPhase($"{key}#-1-出撃", "出撃", "出撃");
        entry.Channels = LogChannel.FleetTimeline;
        AppendLogEntry(TimelineItems, entry, MaxTimelineEntries);
    }

    /// <summary>
    /// Closes a sortie in the timeline with the return line and the ships that came back heavily
    /// damaged.
    /// </summary>
    private void AppendSortieReturnMarker()
    {
        RemovePlaceholder(TimelineItems);
        var seq = ReserveLogGroupSequence();
        var sub = 0;
        var key = string.Create(CultureInfo.InvariantCulture, $"return-{seq}");
        var timeText = DateTimeOffset.Now.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        var phaseKey = $"{key}#00-帰還";
        // seq and sub are passed by reference, so the call can advance them and the heavy-damage
        // line continues the numbering after the return line.
        EnqueueReturnResult(key, "帰投", timeText, ref seq, ref sub, phaseKey, "帰投", "母港へ帰投しました");
        var damaged = GetDamagedFleetShips();
        // With no heavily damaged ships, only the return line is added.
        if (damaged.Count > 0)
        {
            EnqueueReturnResult(key, "帰投", timeText, ref seq, ref sub, phaseKey, "帰投", $"大破: {string.Join("、", damaged)}", "大破", damaged);
        }
    }
}
