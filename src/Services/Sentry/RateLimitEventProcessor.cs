/*
 * Throttles repeated Sentry events. Events are grouped by level, exception type and message, and
 * each group tracks its occurrence count and timing. Process drops an event by returning null
 * while its group's minimum gap has not yet passed, and tags accepted repeats with a total_similar
 * count. Time comes from a static value that UpdateTime must refresh (SentryBehavior does this
 * every frame), so all events between two updates share one timestamp. Idle groups are swept out
 * periodically so the dictionary does not keep growing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Elrelio.Client.Services.Logging;
using Sentry;
using Sentry.Extensibility;
using UnityEngine;

namespace Elrelio.Client.Services.Sentry
{
    public class RateLimitEventProcessor : ISentryEventProcessor
    {
        private static ICustomLogger logger = new PrefixedLogger("RateLimitEventProcessor");
        private static double lastKnownTime = 0d;
        private static double lastResetTime = 0d;

        private ConcurrentDictionary<EventWrapper, SimilarEventData> similarEvents =
            new ConcurrentDictionary<EventWrapper, SimilarEventData>();

        public static void UpdateTime()
        {
            lastKnownTime = Time.realtimeSinceStartupAsDouble;
        }

        public RateLimitOptions Options { get; set; }

        public SentryEvent Process(SentryEvent @event)
        {
            // Sweeping before the lookup means that a removed idle group starts fresh on its next
            // event: it is accepted and its count is reset to 1.
            UpdateOccurrencesDict();

            EventWrapper wrapper = new EventWrapper(@event);
            // Worked example with MinimumOccurrencesForLimiting 3, StartPeriod 1, PeriodFactor 2
            // and MaxPeriod 60: events 1 to 3 are accepted while the gap stays 0 (0 times 2 is
            // still 0), and event 3 sets the gap to 1. A fourth event at the same time is dropped.
            // One arriving at least 1 s after the last accepted event is accepted and doubles the
            // gap to 2, then 4, 8 and so on, capped at 60.
            SimilarEventData data = similarEvents.AddOrUpdate(
                wrapper,
                new SimilarEventData
                {
                    FirstEvent = lastKnownTime,
                    LastEvent = lastKnownTime,
                    LastAcceptedEvent = lastKnownTime,
                    Accepted = true,
                    Occurrences = 1,
                },
                (_, current) =>
                {
                    // Dropped events still raise Occurrences and move LastEvent, so total_similar
                    // counts them, and a group that keeps firing is never swept as stale.
                    current.Occurrences++;
                    current.LastEvent = lastKnownTime;
                    current.Accepted = lastKnownTime - current.LastAcceptedEvent >= current.MinTimeBetweenEvents;

                    if (current.Accepted)
                    {
                        current.LastAcceptedEvent = lastKnownTime;
                        current.MinTimeBetweenEvents *= Options.PeriodFactor;
                    }

                    if (current.Occurrences >= Options.MinimumOccurrencesForLimiting && current.MinTimeBetweenEvents == 0f)
                    {
                        current.MinTimeBetweenEvents = Options.StartPeriod;
                    }

                    current.MinTimeBetweenEvents = Mathf.Min(current.MinTimeBetweenEvents, Options.MaxPeriod);
                    return current;
                });

            if (!data.Accepted)
            {
                return null;
            }

            if (data.Occurrences > 1)
            {
                @event.SetExtra("total_similar", data.Occurrences);
            }

            return @event;
        }

        private void UpdateOccurrencesDict()
        {
            // Sweeps at most once per half MaxPeriod. With MaxPeriod 60, a sweep runs at most
            // every 30 s and removes groups with no event for more than 60 s.
            if (lastKnownTime - lastResetTime < Options.MaxPeriod / 2f)
            {
                return;
            }

            lastResetTime = lastKnownTime;

            // ToArray takes a snapshot, so entries can be removed while iterating. A failed
            // TryRemove only means the key was already gone.
            var staleKeys = similarEvents.ToArray()
                .Where(p => lastKnownTime - p.Value.LastEvent > Options.MaxPeriod)
                .Select(p => p.Key);

            int removed = 0;
            foreach (EventWrapper key in staleKeys)
            {
                if (similarEvents.TryRemove(key, out _))
                {
                    removed++;
                }
            }

            logger.Log($"Cleared {removed} stale events in dictionary");
        }

        private class EventWrapper : IEquatable<EventWrapper>
        {
            private SentryLevel level;
            private Type exceptionType;
            private string message;
            private int hashCode;

            public EventWrapper(SentryEvent evt)
            {
                level = evt.Level ?? default;
                exceptionType = evt.Exception?.GetType();
                message = evt.Exception?.Message ?? evt.Message?.Message ?? "";

                // When a message's first 20 characters parse as a date, its first 23 characters
                // are dropped, so messages that differ only in such a leading timestamp fall into
                // one group.
                if (message.Length >= 23 && DateTime.TryParse(message.Substring(0, 20), out _))
                {
                    message = message.Substring(23);
                }

                hashCode = HashCode.Combine(level, exceptionType, message);
            }

            public bool Equals(EventWrapper other)
            {
                if (level != other.level)
                {
                    return false;
                }

                if (exceptionType != other.exceptionType)
                {
                    return false;
                }

                if (message != other.message)
                {
                    return false;
                }

                return true;
            }

            public override bool Equals(object obj)
            {
                return obj is EventWrapper other && Equals(other);
            }

            public override int GetHashCode()
            {
                return hashCode;
            }
        }

        /// <summary>
        /// Value type: the update delegate changes its own copy, and that copy is stored only
        /// because the delegate returns it.
        /// </summary>
        private struct SimilarEventData
        {
            public int Occurrences;
            public double FirstEvent;
            public double LastEvent;
            public double LastAcceptedEvent;
            public float MinTimeBetweenEvents;
            public bool Accepted;
        }
    }

    [Serializable]
    public class RateLimitOptions
    {
        [Tooltip("Minimum number of similar events received before rate limiting is enabled")]
        public int MinimumOccurrencesForLimiting;
        [Tooltip("Starting number of seconds until another similar event can be reported")]
        public float StartPeriod;
        [Tooltip("Highest number of seconds that can pass between two similar events being sent")]
        public float MaxPeriod;
        [Tooltip("Factor multiplied into the current period for an event if another similar one is detected")]
        public float PeriodFactor;
    }
}
