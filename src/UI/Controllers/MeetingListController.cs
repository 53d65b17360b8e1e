/*
 * Lists meetings from the meeting data controller as buttons grouped by time tag, with a pooled
 * divider object moved between consecutive groups. Each list value is a tuple of the meeting, its
 * time tag relative to the last meeting update, and whether to show its email address. Meetings
 * are ordered by tag before UpdateListItems builds the rows. Clicking a row passes its meeting to
 * the meeting UI controller for selection. A null meeting list is treated as still loading.
 */
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Data.Shared;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.UI.Controllers
{
    public class MeetingListController : ListController<(EventData, EventDataTimeTag, bool), MeetingButtonObject>
    {
        [SerializeField] private MeetingDataController dataController;
        [SerializeField] private MeetingUIController uiController;
        [SerializeField] private MeetingButtonObject meetingButtonPrefab;
        
        /// <summary>
        /// Must hold at least one entry per tag change in the list; each change takes the next
        /// divider in order.
        /// </summary>
        [SerializeField] private GameObject[] dividers;

        [SerializeField] private GameObject noMeetingsObject;
        [SerializeField] private GameObject loadingObject;

        [SerializeField] private Transform contentContainer;

        /// <summary>
        /// Fires only on a change into the empty state, not on every empty update.
        /// </summary>
        [SerializeField] private UnityEvent onTransitionToNoMeetings;

        public void OnMeetingDataChange(IReadOnlyList<EventData> meetings)
        {
            if (!isActiveAndEnabled)
                return;
            UpdateMeetingButtons(meetings);
        }

        public void OnMeetingButtonClick(MeetingButtonObject row)
        {
            uiController.SelectMeeting(row.EventData);
        }
        
        private void OnEnable()
        {
            // Synchronizes UI with known data (just in case this controller is enabled late)
            OnMeetingDataChange(dataController.Meetings);
        }

        private void UpdateMeetingButtons(IReadOnlyList<EventData> meetings)
        {
            // Null means the meetings are not loaded yet, so the loading object shows.
            bool success = meetings != null;
            loadingObject.SetActive(!success);
            
            bool hasNoMeetings = success && meetings.Count == 0;
            // Because activeSelf is checked before SetActive, the event fires only when the
            // placeholder was hidden and the list has just become empty.
            if (!noMeetingsObject.activeSelf && hasNoMeetings)
                onTransitionToNoMeetings.Invoke();
            noMeetingsObject.SetActive(hasNoMeetings);
            
            if (meetings == null)
                meetings = new List<EventData>();

            // The flag is true when another entry has the same Identifier and start time but a
            // different email address, so both copies of such a meeting show their address.
            // OrderBy is stable, so meetings with the same tag keep their data order.
            var extractedMeetings = meetings.Select(m =>
                (
                    m,
                    EventDataUtility.GetTag(dataController.LastMeetingUpdate, m),
                    meetings.Any(m2 => m != m2 && m2.Identifier == m.Identifier && m2.MeetingStartTime == m.MeetingStartTime && m2.EmailAddress != m.EmailAddress)
                ))
                .OrderBy(p => p.Item2);

            UpdateListItems(extractedMeetings);

            // Show only proper dividers
            int divUsed = 0;
            // Neighbouring rows with different tags mark a group boundary, and each boundary takes
            // the next unused divider, placed at row i's sibling position.
            for (int i = 0; i < listObjects.Count - 1; i++)
            {
                if (listObjects[i].TimeTag != listObjects[i + 1].TimeTag)
                {
                    GameObject divider = dividers[divUsed++];
                    divider.transform.SetSiblingIndex(listObjects[i].transform.GetSiblingIndex());
                    divider.SetActive(true);
                }
            }
            // Dividers left over after the last boundary are hidden.
            for (int i = divUsed; i < dividers.Length; i++)
            {
                dividers[i].SetActive(false);
            }
        }

        #region ListController

        protected override MeetingButtonObject CreateListObject()
        {
            return Instantiate(meetingButtonPrefab, contentContainer, false);
        }
        
        protected override void DestroyListObject(MeetingButtonObject obj)
        {
            Destroy(obj.gameObject);
        }

        protected override void UpdateListObject(MeetingButtonObject obj, (EventData, EventDataTimeTag, bool) value, int index)
        {
            // Passing this lets the button report clicks back through OnMeetingButtonClick.
            obj.Initialize(value.Item1, value.Item2, this);
            obj.SetShowEmail(value.Item3);
        }

        protected override string GetListKey((EventData, EventDataTimeTag, bool) value)
        {
            return EventDataUtility.GetCompositeKey(value.Item1);
        }

        protected override (EventData, EventDataTimeTag, bool) GetListValue(MeetingButtonObject obj)
        {
            // The tuple is rebuilt from the values stored on the row, so it matches what
            // UpdateListObject gave it.
            return (obj.EventData, obj.TimeTag, obj.ShowEmail);
        }

        #endregion
    }
}
