/*
 * Pushes the current meeting context's active meeting into the meeting UI when enabled, and again
 * on each OnChangeMeeting call while enabled.
 */
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Contexts;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    /// <summary>
    /// Order 1 runs this after scripts at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class CurrentMeetingAutoSelect : MonoBehaviour
    {
        [SerializeField] private CurrentMeetingContext currentMeetingTracker;
        [SerializeField] private MeetingUIController meetingUIController;

        private void OnEnable()
        {
            meetingUIController.UpdateSelectedMeeting(currentMeetingTracker.ActiveMeeting);
        }

        public void OnChangeMeeting(EventData newMeeting)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            // The event argument is ignored; the meeting is always read from the context.
            meetingUIController.UpdateSelectedMeeting(currentMeetingTracker.ActiveMeeting);
        }
    }
}
