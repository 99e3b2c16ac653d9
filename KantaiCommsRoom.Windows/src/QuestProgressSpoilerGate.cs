/*
 * Holds back quest progress events that could spoil a battle until spoilers are allowed or the
 * caller flushes them. When spoilers are allowed, held events are released ahead of the new ones,
 * which keeps their arrival order. Otherwise each event is either held or passed through, as
 * decided by QuestProgressEventSpoilerPolicy.
 */
using System.Windows;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

internal sealed class QuestProgressSpoilerGate
{
    private readonly List<QuestProgressEvent> delayedEvents = [];

    public int PendingCount => delayedEvents.Count;

    public IReadOnlyList<QuestProgressEvent> DeferBattleSpoilerSensitiveEvents(
        IEnumerable<QuestProgressEvent> events,
        bool allowBattleSpoilers)
    {
        // Materialize the events once so the input sequence is enumerated only a single time.
        var eventList = events.ToArray();
        if (allowBattleSpoilers)
        {
            return delayedEvents.Count == 0
                ? eventList
                : Flush().Concat(eventList).ToArray();
        }

        var immediateEvents = new List<QuestProgressEvent>(eventList.Length);
        foreach (var item in eventList)
        {
            if (QuestProgressEventSpoilerPolicy.IsBattleSpoilerSensitive(item))
            {
                delayedEvents.Add(item);
            }
            else
            {
                immediateEvents.Add(item);
            }
        }

        return immediateEvents;
    }

    public IReadOnlyList<QuestProgressEvent> Flush()
    {
        if (delayedEvents.Count == 0)
        {
            return [];
        }

        // Copy before clearing so that the returned array stays intact.
        var released = delayedEvents.ToArray();
        delayedEvents.Clear();
        return released;
    }
}
