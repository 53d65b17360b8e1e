using Elrelio.Client.Data.Shared;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Manages the main Meetings screen, switching between the meeting list and the participant list.
  /// </summary>
  public class MeetingUIController : MonoBehaviour
  {
    [SerializeField] private GameObject activeInMeeting;
    [SerializeField] private GameObject activeWhenNoMeeting;
    [SerializeField] private UnityEvent<EventData> onSelectMeeting;
    [SerializeField] private UnityEvent<EventData> onMeetingUpdate;

    /// <summary>
    /// Current meeting being viewed, or null if there is none.
    /// </summary>
    public EventData SelectedMeeting { get; private set; }

    public void UpdateSelectedMeeting(EventData meeting)
    {
      SelectedMeeting = meeting;
      bool hasMeeting = SelectedMeeting != null;
      if (activeWhenNoMeeting != null)
      {
        activeWhenNoMeeting.SetActive(!hasMeeting);
      }
      if (activeInMeeting != null)
      {
        activeInMeeting.SetActive(hasMeeting);
      }
      // Fires on every call, even when the meeting is null or unchanged.
      onMeetingUpdate.Invoke(meeting);
    }

    /// <summary>
    /// Public wrapper for SelectMeeting() for interactions.
    /// </summary>
    public void SelectMeeting(EventData meeting)
    {
      // onSelectMeeting fires on every call. The state update runs only when the meeting reference
      // differs.
      onSelectMeeting.Invoke(meeting);
      if (SelectedMeeting != meeting)
      {
        UpdateSelectedMeeting(meeting);
      }
    }

    /// <summary>
    /// Wrapper for SelectMeeting(null).
    /// </summary>
    public void BackToList()
    {
      SelectMeeting(null);
    }

    private void Awake()
    {
      // Applies the no-meeting state at start unless a meeting was already selected before Awake.
      if (SelectedMeeting == null)
      {
        UpdateSelectedMeeting(null);
      }
    }
  }
}
