using System;
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.Utility;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Contexts
{
    /// <summary>
    /// The current meeting context.
    /// </summary>
    public class CurrentMeetingContext : SignalContext
    {
        [SerializeField]
        private MeetingDataController dataController;

        [SerializeField]
        private UnityEvent<EventData> onChangeActiveMeeting;

        private IMeetingDataProvider dataProvider;

        /// <summary>
        /// Minutes before a meeting's start at which it already counts as in progress. With the
        /// default of 5, a meeting from 10:00 to 11:00 counts from 9:55 through 11:00 inclusive.
        /// </summary>
        [SerializeField]
        private float leadWindowMinutes = 5f;

        // Scratch data structures to reduce overhead
        // IN PROGRESS LOGIC
        private List<EventData> inProgressList = new List<EventData>();

        /// <summary>
        /// Composite keys of the meetings that were in progress on the previous pass. A meeting
        /// counts as just started only when its key is absent here, so each start triggers
        /// activation once.
        /// </summary>
        private HashSet<string> lastInProgressSet = new HashSet<string>();
        private List<EventData> justStarted = new List<EventData>();
        /// <summary>
        /// The meeting the user picked last. It is kept even when it was not yet in progress, so it
        /// wins once it starts alongside others.
        /// </summary>
        private EventData priorityMeeting;

        /// <inheritdoc />
        public override string DisplayName => "Meeting";

        /// <summary>
        /// Gets the current active meeting to display.
        /// </summary>
        public EventData ActiveMeeting { get; private set; }

        /// <inheritdoc />
        public override void UpdateFromConfig(UserConfig config, bool isConnected)
        {
            Accessible = isConnected && config != null;
            gameObject.SetActive(Accessible);
        }

        /// <inheritdoc />
        public override ActivityState ActivityState =>
            ActiveMeeting != null ? ActivityState.InProgress : ActivityState.None;

        /// <summary>
        /// The choice is shown at once only when it is null or already in progress; otherwise it
        /// waits until the meeting starts. Passing null clears the active meeting.
        /// </summary>
        public void SelectMeeting(EventData meeting)
        {
            priorityMeeting = meeting;
            if (meeting == null ||
                IsMeetingInProgress(meeting, DateTime.UtcNow))
            {
                SetActiveMeeting(meeting, userInitiated: true);
            }
        }

        private void Awake()
        {
            // ??= leaves an already assigned provider in place and falls back to the serialized
            // controller.
            dataProvider ??= dataController;
        }

        private void OnEnable()
        {
            // Set directly so no change event fires. With the caches cleared below, the next pass
            // treats every in-progress meeting as just started.
            ActiveMeeting = null;

            // Reset caches
            lastInProgressSet.Clear();
            inProgressList.Clear();
            // Runs a pass immediately so the signal is right on the frame of enabling.
            Update();
        }

        private void Update()
        {
            // Until meetings are loaded there is no active meeting, and UpdateSignalState reports
            // Loading.
            if (dataProvider.Meetings == null)
            {
                SetActiveMeeting(null);
                return;
            }

            // In-Progress Logic //
            {
                // Remember which meetings were in progress on the previous pass.
                lastInProgressSet.Clear();
                foreach (EventData meeting in inProgressList)
                {
                    // Keys rather than references, so a refreshed list with new objects for the
                    // same meetings does not count as new starts.
                    lastInProgressSet.Add(meeting.GetCompositeKey());
                }

                // Scratch pass for meetings in-progress
                inProgressList.Clear();
                justStarted.Clear();

                DateTime utcNow = DateTime.UtcNow;
                bool wasActiveMeetingStillInProgress = false;
                string activeMeetingKey = ActiveMeeting?.GetCompositeKey();
                foreach (EventData meeting in dataProvider.Meetings)
                {
                    if (IsMeetingInProgress(meeting, utcNow))
                    {
                        inProgressList.Add(meeting);

                        string meetingKey = meeting.GetCompositeKey();
                        // Matched by key, since the provider may hand back a new instance for the
                        // same meeting.
                        if (!wasActiveMeetingStillInProgress &&
                            meetingKey == activeMeetingKey)
                        {
                            wasActiveMeetingStillInProgress = true;
                        }

                        if (!lastInProgressSet.Contains(meetingKey))
                        {
                            justStarted.Add(meeting);
                        }
                    }
                }

                // A new start takes precedence over the current active meeting, even one still in
                // progress.
                if (justStarted.Count > 0)
                {
                    // One or more meetings just started;
                    // set the active meeting to this meeting.
                    SetActiveMeeting(ChooseStartingMeeting(justStarted, priorityMeeting));
                    return;
                }

                // No meetings just started.
                // If the current meeting is no longer in progress,
                // clear it without highlighting any other meetings.
                SetActiveMeeting(wasActiveMeetingStillInProgress ? ActiveMeeting : null);
            }
        }

        /// <summary>
        /// The change event fires only when the composite key differs. The signal is still
        /// re-evaluated every call, so participant changes on the same meeting reach the tray.
        /// </summary>
        private void SetActiveMeeting(EventData newMeeting, bool userInitiated = false)
        {
            string oldKey = ActiveMeeting?.GetCompositeKey();
            string newKey = newMeeting?.GetCompositeKey();

            ActiveMeeting = newMeeting;

            bool hasChanged = oldKey != newKey;
            if (hasChanged)
            {
                onChangeActiveMeeting.Invoke(newMeeting);
            }

            // This method sets the forceEffect variable so that the tray icon
            // does not refuse to update
            UpdateSignalState(forceActivate: hasChanged && newKey != null, softActivate: userInitiated);
        }

        private void UpdateSignalState(bool forceActivate = false,
            bool softActivate = false)
        {
            SignalState newSignal;
            if (dataProvider.Meetings == null)
            {
                newSignal = SignalState.Loading;
            }
            else if (ActiveMeeting == null)
            {
                newSignal = SignalState.None;
            }
            else
            {
                // Relies on the SignalState enum order. A rise to Amber or higher enforces
                // activity: Green to Amber does, Red to Amber does not.
                newSignal = SignalStateUtility.GetSignalState(dataProvider.GetParticipants(ActiveMeeting));

                // Enforce activity rule
                if (SignalState < newSignal && newSignal >= SignalState.Amber)
                {
                    EnforceActivity();
                }
            }

            SetSignalState(newSignal, forceActivate, softActivate);
        }

        /// <summary>
        ///     Chooses the meeting highlight that just started.
        ///     Prefers the priority meeting if it just started,
        ///     otherwise the latest starting meeting that is in progress now.
        /// </summary>
        /// <param name="justStarted">List of just-started meetings.</param>
        /// <param name="priority">The meeting the user selected, if any.</param>
        /// <returns>The chosen meeting.</returns>
        private EventData ChooseStartingMeeting(IEnumerable<EventData> justStarted,
            EventData priority)
        {
            if (justStarted == null)
            {
                return null;
            }

            DateTime utcNow = DateTime.UtcNow;
            string priorityKey = priority?.GetCompositeKey();
            // The priority meeting wins only if it is among the just-started ones. Otherwise the
            // latest start wins, and an empty list gives null.
            return justStarted.FirstOrDefault(e => e.GetCompositeKey() == priorityKey) ??
                   justStarted.Where(e => IsMeetingInProgress(e, utcNow))
                                              .OrderByDescending(e => e.MeetingStartTime)
                                              .FirstOrDefault();
        }

        /// <summary>
        ///     Is the Meeting in progress or within the lead window before it begins?
        /// </summary>
        /// <param name="e">Event data to inspect.</param>
        /// <param name="utcNow">"Now" in UTC time for comparison.</param>
        /// <returns>Boolean if the meeting is in progress.</returns>
        private bool IsMeetingInProgress(EventData e, DateTime utcNow)
        {
            if (e == null)
            {
                return false;
            }

            // Both times are converted to UTC before comparing, and both bounds are inclusive.
            return utcNow >= e.MeetingStartTime.ToUniversalTime().AddMinutes(-leadWindowMinutes) &&
                   utcNow <= e.MeetingEndTime.ToUniversalTime();
        }
    }
}
