/*
 * Flushes the active battle timeline release session when a battle result, map-next or port
 * response arrives, and ignores every other response kind. A port response releases everything the
 * session still holds, while the other two close the current segment's drain. The session is read
 * under a lock and the boundary is logged. The method then waits for the session's UI drain, and
 * on port it releases quest progress events that were held back, so they appear only after the
 * battle display has caught up.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private async Task FlushBattleTimelineAtResponseBoundaryAsync(
        ResponseClassification classification,
        long observedTimestamp)
    {
        if (classification.Kind is not (KancolleResponseKind.BattleResult
            or KancolleResponseKind.MapNext
            or KancolleResponseKind.Port))
        {
            return;
        }

        BattleTimelineLiveReleaseSession? session;
        // Copy the session reference under the gate so the steps below use one session even if the
        // field is replaced meanwhile.
        lock (timelineReleaseSessionGate)
        {
            session = activeTimelineReleaseSession;
        }

        if (session is null)
        {
            // Without a session, only a port response still releases the held quest events.
            if (classification.Kind == KancolleResponseKind.Port)
            {
                await FlushQuestProgressBattleSpoilerEventsAsync("battle-boundary-no-session");
            }
            return;
        }

        battleTimelineFlowLogWriter?.WriteBoundaryFlush(
            session.BattleId,
            session.SegmentId,
            classification.Kind.ToString());

        if (classification.Kind == KancolleResponseKind.Port)
        {
            session.ReleaseRemaining(observedTimestamp, true);
        }
        else
        {
            session.ReleaseSegmentCloseDrain(
                observedTimestamp,
                SegmentCloseReason(session, classification.Kind),
                classification.Kind.ToString());
        }

        // Held quest events are released only after the UI has drained the session.
        await session.UiDrainCompletion.ConfigureAwait(true);
        if (classification.Kind == KancolleResponseKind.Port)
        {
            await FlushQuestProgressBattleSpoilerEventsAsync("battle-boundary");
        }
    }
}
