/*
 * Keeps a timed cache of the user's meetings and a per-meeting cache of participant confidence
 * lists, both filled by coroutines that wait on sensor service tasks. Update runs everything each
 * frame: it drops participant entries past their deletion time, resets the backoff when the
 * refresh interval has passed and starts RefreshMeetingsCrt whenever the backoff's ShouldAttempt
 * is true, repaints listeners on the update interval, and clears the list once it outlives its
 * expiry. GetParticipants serves cached data and starts a participant refresh only when an entry
 * is missing or expired. OverrideParticipantCrt patches one entry and flags it so that a refresh
 * still in flight is rerun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.Utility;
using System.Threading.Tasks;

namespace Elrelio.Client.Services.Controllers
{
    /// <summary>
    /// Scheduling fields below hold Time.realtimeSinceStartupAsDouble values in seconds, while the
    /// public timestamps and the in-progress checks use DateTime.UtcNow.
    /// </summary>
    public sealed class MeetingDataController : MonoBehaviour, IRefreshStateSource, IMeetingDataProvider
    {
        [Header("Intervals")]
        [Tooltip("Seconds in between refreshes of the meeting list, under normal circumstances. Refreshes query the sensor for the newest list of meetings.")]
        [SerializeField] private float meetingsRefreshSeconds = 600f;
        [Tooltip("Backoff used for failed meetings requests")]
        [SerializeField] private ExponentialBackoff meetingsRefreshBackoff;
        [Tooltip("Seconds the user must wait for before trying a manual refresh again")]
        [SerializeField] private float manualRefreshCooldown = 30f;
        [Tooltip("Seconds in between updates/repaints of the meeting list, under normal circumstances. Updates only refresh the current time tags, not the full meeting list.")]
        [SerializeField] private float meetingsUpdateSeconds = 60f;
        [Tooltip("Maximum meetings list age before it expires and the list is cleared")]
        [SerializeField] private float meetingsExpirationSeconds = 35f * 60f;
        [Tooltip("Seconds in between refreshes of the participants of the selected or active meeting")]
        [SerializeField] private float participantsUpdateSeconds = 30f;
        [Tooltip("Seconds that a participants cache item must be idle for before it is deleted")]
        [SerializeField] private float participantsDeletionBufferSeconds = 15f;
        [Tooltip("Seconds before a meeting's start time that it is considered in-progress")]
        [SerializeField] private float inProgressMeetingBufferSeconds = 15f;
        [Header("Toasts")]
        [Tooltip("Displays if a request to mark a user as red/green fails")]
        [SerializeField] private ToastData reportFailToast;
        [Tooltip("Displays if a manual refresh request fails")]
        [SerializeField] private ToastData manualRefreshFailToast;
        [Header("Hooks")]
        [SerializeField] private UnityEvent<IReadOnlyList<EventData>> onMeetingsChange;

        private static readonly ICustomLogger logger = new PrefixedLogger($"{nameof(MeetingDataController)}");

        /// <summary>
        /// Null until the first successful refresh and again after ExpireMeetings; GetRefreshState
        /// reports Inactive while it is null.
        /// </summary>
        private List<EventData> meetingsCache;
        private double meetingsNextRefresh;
        private double meetingsNextUpdate;
        private double meetingsExpireTime;

        /// <summary>
        /// OnEnable sets this to double.MinValue so the cooldown check in GetRefreshState passes
        /// right away.
        /// </summary>
        private double lastManualRefresh;
        /// <summary>
        /// True from StartManualRefresh until the finally block of the next RefreshMeetingsCrt,
        /// which decides whether a failure toast is shown.
        /// </summary>
        private bool isManualRefresh;

        /// <summary>
        /// Expired and Deleted stay false while Completed is false, so an entry whose request is in
        /// flight is never refreshed again or removed by Update.
        /// </summary>
        private class ParticipantsCacheItem
        {
            public double Expiry;
            public double Deletion;
            public bool Expired => Completed && Time.realtimeSinceStartupAsDouble > Expiry;
            public bool Deleted => Completed && Time.realtimeSinceStartupAsDouble > Deletion;
            public bool Completed;
            public List<TinyUserConfidence> Data;
            public bool Overridden;
        }
        /// <summary>
        /// Keyed by EventData.GetCompositeKey.
        /// </summary>
        private Dictionary<string, ParticipantsCacheItem> participantsCache = new();

        public IReadOnlyList<EventData> Meetings => meetingsCache;
        public DateTime LastMeetingRefresh { get; private set; }
        public DateTime LastMeetingUpdate { get; private set; }

        /// <summary>
        /// Returns false while a refresh is running, because UpdateParticipantsCrt clears Completed
        /// even on an entry that still holds older data.
        /// </summary>
        public bool HasParticipantsList(EventData meeting)
        {
            if (meeting == null) return false;

            return participantsCache.TryGetValue(meeting.GetCompositeKey(), out ParticipantsCacheItem value) && value.Completed && value.Data != null;
        }

        /// <summary>
        /// Example with defaults: a response at time t sets Expiry t+30 and Deletion t+45. A call
        /// at t+35 starts a refresh and returns the old list; a call at t+50 returns null without
        /// starting one, and once Update removes the entry the next call starts a fresh fetch. A
        /// missing entry starts a fetch and returns null.
        /// </summary>
        public IReadOnlyList<TinyUserConfidence> GetParticipants(EventData meeting)
        {
            if (meeting == null) return null;

            bool exists = participantsCache.TryGetValue(meeting.GetCompositeKey(), out ParticipantsCacheItem value);
            if (!exists || value.Expired && !value.Deleted)
            {
                StartCoroutine(UpdateParticipantsCrt(meeting));
            }

            if (!exists || value.Deleted) return null;

            return value.Data;
        }

        /// <summary>
        /// Yielding on this lets a caller wait until the server call and the cache patch are both
        /// done.
        /// </summary>
        public IEnumerator OverrideParticipant(string compositeKey, string confidenceID, int flag)
        {
            yield return StartCoroutine(OverrideParticipantCrt(compositeKey, confidenceID, flag));
        }

        /// <summary>
        /// True in the window from start minus inProgressMeetingBufferSeconds up to, but not
        /// including, the end time, both converted to UTC.
        /// </summary>
        public bool IsMeetingInProgress(EventData data)
        {
            return DateTime.UtcNow >= data.MeetingStartTime.ToUniversalTime().AddSeconds(-inProgressMeetingBufferSeconds) &&
                   DateTime.UtcNow < data.MeetingEndTime.ToUniversalTime();
        }

        /// <summary>
        /// Checks run in order of precedence: no list beats a running manual refresh, which beats
        /// the 30 s cooldown, whose variant depends on whether the backoff's last attempt
        /// succeeded.
        /// </summary>
        public RefreshState GetRefreshState()
        {
            if (Meetings == null)
            {
                return RefreshState.Inactive;
            }

            if (isManualRefresh)
            {
                return RefreshState.Refreshing;
            }

            if (Time.realtimeSinceStartupAsDouble - lastManualRefresh < manualRefreshCooldown)
            {
                if (!meetingsRefreshBackoff.HasSucceeded) return RefreshState.CooldownFail;
                return RefreshState.CooldownSuccess;
            }

            return RefreshState.Active;
        }

        public void StartManualRefresh()
        {
            // Only the Active state passes, so presses during a running refresh, during the
            // cooldown or with no list are ignored.
            if (GetRefreshState() != RefreshState.Active)
            {
                return;
            }
            lastManualRefresh = Time.realtimeSinceStartupAsDouble;
            isManualRefresh = true;
            // If an attempt is already running it is left alone, and because isManualRefresh is
            // read when that attempt ends, its outcome is treated as the manual one.
            if (!meetingsRefreshBackoff.AttemptInProgress)
            {
                meetingsRefreshBackoff.Reset();
            }
        }

        private void Update()
        {
            // Remove expired participants (regardless of whether we plan to load this time)
            foreach (string key in participantsCache.Where(c => c.Value.Deleted).Select(c => c.Key).ToList())
            {
                // Keys are copied with ToList first because removing from a Dictionary while
                // enumerating it throws.
                participantsCache.Remove(key);
            }

            // Refresh periodically and on schedule
            if (!meetingsRefreshBackoff.AttemptInProgress && Time.realtimeSinceStartupAsDouble > meetingsNextRefresh)
            {
                meetingsRefreshBackoff.Reset();
            }
            if (meetingsRefreshBackoff.ShouldAttempt)
            {
                // StartCoroutine runs the coroutine up to its first yield at once, so BeginAttempt
                // is called within this frame.
                StartCoroutine(RefreshMeetingsCrt());
            }

            // Update UI periodically so things like "in 15 minutes" don't appear stale, etc.
            if (Time.realtimeSinceStartupAsDouble > meetingsNextUpdate)
            {
                UpdateMeetings();
            }

            if (Time.realtimeSinceStartupAsDouble > meetingsExpireTime)
            {
                ExpireMeetings();
            }
        }
        /// <summary>
        /// Calling Update here lets a refresh start in the same frame the component is enabled, and
        /// listeners are then sent whatever list is held, which may be null.
        /// </summary>
        private void OnEnable()
        {
            participantsCache.Clear();
            isManualRefresh = false;
            lastManualRefresh = double.MinValue;
            meetingsRefreshBackoff.Reset();
            Update();
            onMeetingsChange.Invoke(meetingsCache);
        }

        private void UpdateMeetings()
        {
            LastMeetingUpdate = DateTime.UtcNow;
            // The next repaint is scheduled even when the list is empty, and listeners are only
            // invoked when it has items.
            meetingsNextUpdate = Time.realtimeSinceStartupAsDouble + meetingsUpdateSeconds;

            if (meetingsCache == null || meetingsCache.Count == 0)
            {
                return;
            }

            onMeetingsChange.Invoke(meetingsCache);
        }
        private IEnumerator RefreshMeetingsCrt()
        {
            meetingsRefreshBackoff.BeginAttempt();

            // The next scheduled refresh is counted from the start of this attempt, not from its
            // response.
            meetingsNextRefresh = Time.realtimeSinceStartupAsDouble + meetingsRefreshSeconds;

            Task<FetchResult<List<EventData>>> req = SensorServiceProvider.Service.GetMeetingsWithDetailsAsync("");
            yield return new WaitUntil(() => req.IsCompleted);
            // A faulted or cancelled task and a null FetchResult both give null, which is handled
            // as a failure below.
            List<EventData> res = req.IsCompletedSuccessfully ? req.Result?.Result : null;
            LastMeetingRefresh = DateTime.UtcNow;

            // Waits up to 3 s of unscaled time for UserInfo, then continues without it and only
            // logs a warning.
            double waitStart = Time.unscaledTimeAsDouble;
            while (SensorServiceProvider.UserInfo == null && Time.unscaledTimeAsDouble - waitStart < 3)
            {
                yield return null;
            }

            if (SensorServiceProvider.UserInfo == null)
            {
                logger.LogWarning("UserInfo was not received in time! Some meetings may not sort correctly.");
            }

            try
            {
                if (res != null)
                {
                    // The expiry is pushed back only on success, so repeated failures let it run
                    // out.
                    meetingsExpireTime = Time.realtimeSinceStartupAsDouble + meetingsExpirationSeconds;
                    meetingsCache = EventDataUtility.PreprocessMeetings(res);
                    meetingsRefreshBackoff.EndAttempt(true);
                }
                else
                {
                    meetingsRefreshBackoff.EndAttempt(false);
                    if (isManualRefresh)
                    {
                        manualRefreshFailToast.Display();
                    }
                }
                // Listeners are notified on failure as well, receiving the unchanged list.
                onMeetingsChange.Invoke(meetingsCache);
            }
            // Critical fallback for exceptions (i.e from UserInfo null during sorting)
            catch (Exception e)
            {
                logger.LogException(e);
                meetingsRefreshBackoff.EndAttempt(false);
                if (isManualRefresh)
                {
                    manualRefreshFailToast.Display();
                }
            }
            finally
            {
                isManualRefresh = false;
            }
        }

        /// <summary>
        /// Returning on null means the log and the event happen once per expiry, even though Update
        /// calls this every frame after meetingsExpireTime.
        /// </summary>
        private void ExpireMeetings()
        {
            if (meetingsCache == null) return;

            logger.Log($"Failed to retrieve meetings for {meetingsExpirationSeconds} seconds. Clearing list...");

            meetingsCache = null;
            onMeetingsChange.Invoke(meetingsCache);
        }

        /// <summary>
        /// An existing entry is reused, so its older Data stays readable by GetParticipants while
        /// the request runs.
        /// </summary>
        private IEnumerator UpdateParticipantsCrt(EventData data)
        {
            string key = data.GetCompositeKey();

            if (!participantsCache.TryGetValue(key, out ParticipantsCacheItem cacheItem))
            {
                cacheItem = new ParticipantsCacheItem();
            }

            participantsCache[key] = cacheItem;

            cacheItem.Completed = false;
            cacheItem.Overridden = false;

            // Same window as IsMeetingInProgress; the negation is passed to EvaluateDataAsync.
            bool isChallenge = DateTime.UtcNow >= data.MeetingStartTime.ToUniversalTime().AddSeconds(-inProgressMeetingBufferSeconds) && 
                DateTime.UtcNow < data.MeetingEndTime.ToUniversalTime();

            // Without a valid meeting link no request is sent and an empty list acts as the
            // result.
            Task<List<TinyUserConfidence>> req = data.HasValidMeetingLink() ? SensorServiceProvider.Service.EvaluateDataAsync(data, !isChallenge) : Task.FromResult(new List<TinyUserConfidence>());

            yield return new WaitUntil(() => req.IsCompleted);

            // Both times count from when the response arrives: with defaults, Expiry is 30 s later
            // and Deletion 45 s later.
            cacheItem.Expiry = Time.realtimeSinceStartupAsDouble + participantsUpdateSeconds;
            cacheItem.Deletion = Time.realtimeSinceStartupAsDouble + participantsUpdateSeconds + participantsDeletionBufferSeconds;

            // Overridden is set by OverrideParticipantCrt while this request was waiting, so this
            // response is dropped and the fetch is started again.
            if (cacheItem.Overridden)
            {
                cacheItem.Overridden = false;
                StartCoroutine(UpdateParticipantsCrt(data)); // Potential for infinite retry loops here
                yield break;
            }

            // A failed task leaves Data unchanged but the entry is still marked Completed.
            if (req.IsCompletedSuccessfully)
            {
                bool hasOldData = cacheItem.Data != null && cacheItem.Data.Count > 0;
                // A non-empty result always replaces Data; a null or empty one replaces it only
                // when there is no older non-empty list, otherwise the older list is kept and the
                // case is logged.
                if ((req.Result != null && req.Result.Count > 0) || !hasOldData)
                {
                    // Entries whose EmailAddress equals the meeting's EmailAddress, ignoring case,
                    // are left out.
                    cacheItem.Data = req.Result != null ? new List<TinyUserConfidence>(req.Result.Where(c => !c.EmailAddress.Equals(data.EmailAddress, StringComparison.OrdinalIgnoreCase))) : null;
                }
                else
                {
                    string resultMsg = req.Result == null ? "null" : "an empty list";
                    logger.LogWarning($"Participants request unexpectedly returned {resultMsg}. Using existing participants. ({key})");
                    global::Sentry.Unity.SentrySdk.CaptureMessage(
                        $"Participants request unexpectedly returned {resultMsg}. Using existing participants.",
                        scope => scope.SetExtra("meeting_key", key),
                        global::Sentry.SentryLevel.Warning);
                }
            }
            cacheItem.Completed = true;
        }

        /// <summary>
        /// On a failed or null server response a toast is shown and the cache is untouched; a
        /// missing entry or null Data also leaves it untouched.
        /// </summary>
        private IEnumerator OverrideParticipantCrt(string compositeKey, string confidenceID, int flag)
        {
            Task<TinyUserConfidence> req = SensorServiceProvider.Service.UpdateStatusAsync(confidenceID, flag);
            yield return new WaitUntil(() => req.IsCompleted);

            if (!req.IsCompletedSuccessfully || req.Result == null)
            {
                ToastManager.Instance?.DisplayToast(reportFailToast);
                yield break;
            }

            TinyUserConfidence data = req.Result;
            if (!participantsCache.TryGetValue(compositeKey, out ParticipantsCacheItem cacheItem) ||
                cacheItem.Data == null)
            {
                yield break;
            }

            // The returned record replaces the one with the same UserConfidenceId; if none
            // matches, Data stays as it was but the entry is still flagged below.
            int index = cacheItem.Data.FindIndex(t => t.UserConfidenceId == data.UserConfidenceId);
            if (index != -1)
            {
                cacheItem.Data[index] = data;
                // Data is then replaced with a copy, giving the entry a new list reference.
                cacheItem.Data = new(cacheItem.Data);
            }
            cacheItem.Overridden = true; // discard any in-flight refresh in favour of the server response
        }
    }
}
