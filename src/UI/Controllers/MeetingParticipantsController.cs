/*
 * Shows the participants of one selected meeting: it fills the meeting header and the link or
 * location state, then each frame polls the data controller for that meeting's participant list.
 * It rebuilds the view only when the list reference, the search text or a forced update changes
 * anything. A search filters and ranks the participants. The result is split between the main
 * list, for participants with a signal state, and the not-evaluated list, for those without one.
 * Meeting data changes replace the stored meeting by composite key, or go back to the meeting list
 * when it has disappeared.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Handles pulling per-meeting participant list data and placing it in the basic UI list.
  /// </summary>
  public class MeetingParticipantsController : MonoBehaviour
  {
    [SerializeField] private MeetingDataController dataController;
    [SerializeField] private MeetingUIController uiController;
    [SerializeField] private CollapsibleParticipantsList mainParticipants;
    [SerializeField] private ParticipantsNotEvaluatedList notEvaluatedParticipants;
    [SerializeField] private MeetingButtonObject selectedMeetingObject;
    [SerializeField] private GameObject noParticipantsObject;
    [SerializeField] private GameObject loadingObject;
    [SerializeField] private GameObject noMeetingObject;
    [SerializeField] private GameObject locationContainer;
    [SerializeField] private TMP_Text locationText;
    [SerializeField] private int minParticipantsForSearchBar = 2;
    [SerializeField] private GameObject searchBarContainer;
    [SerializeField] private SearchBar searchBar;
    [SerializeField] private GameObject noSearchResultsObject;
    [SerializeField] private TMP_Text noSearchResultsText;
    /// <summary>
    /// Raised by a participant's verify action, along with the configured interaction type string.
    /// </summary>
    [SerializeField] private UnityEvent<TinyUserConfidence, string> onRequestVerify;
    [SerializeField] private string interactionType;

    /// <summary>
    /// The last list returned by the data controller, compared by reference to detect changes.
    /// </summary>
    private IReadOnlyList<TinyUserConfidence> lastParticipants;
    private EventData currentMeeting;
    private bool hasValidMeeting;
    private string lastSearchText;
    private string noSearchResultsTemplate;

    /// <summary>
    /// Selects a meeting and populates the participant lists for that meeting.
    /// </summary>
    public void SelectMeeting(EventData meeting)
    {
      if (meeting == null)
      {
        return;
      }

      // The header shows the meeting along with the tag from the data controller's last meeting
      // update.
      selectedMeetingObject.Initialize(meeting, dataController.LastMeetingUpdate.GetTag(meeting));
      selectedMeetingObject.SetShowEmail(true);

      hasValidMeeting = meeting.HasValidMeetingLink();
      bool hasLocation = meeting.TryGetMeetingLocation(out string location);
      // The "no meeting" object appears only when there is neither a valid link nor a location; a
      // location without a link shows the location text instead.
      noMeetingObject.SetActive(!hasValidMeeting && !hasLocation);
      locationContainer.SetActive(!hasValidMeeting && hasLocation);
      if (locationContainer.activeSelf)
      {
        locationText.text = location;
      }

      // The search is cleared only when switching to a different meeting, not on the first
      // selection or when the same meeting is selected again.
      if (currentMeeting != null && currentMeeting.GetCompositeKey() != meeting.GetCompositeKey())
      {
        searchBar.Clear();
      }

      currentMeeting = meeting;
      UpdateParticipantObjects(true);
    }

    public void OnMeetingDataChange(IReadOnlyList<EventData> meetings)
    {
      // Updates that arrive while this object is inactive are ignored.
      if (!isActiveAndEnabled)
      {
        return;
      }

      string key = currentMeeting.GetCompositeKey();
      // A null list or a missing key leaves meeting null, which sends the UI back to the meeting
      // list.
      EventData meeting = meetings?.FirstOrDefault(e => e.GetCompositeKey() == key);
      if (meeting != null)
      {
        currentMeeting = meeting;
        selectedMeetingObject.Initialize(currentMeeting, dataController.LastMeetingUpdate.GetTag(currentMeeting));
      }
      else
      {
        uiController.BackToList();
      }
    }

    public void SetupListObject(ParticipantObjectHandler obj, TinyUserConfidence value)
    {
      // Overrides are sent with the current meeting's composite key, and the verify callback is
      // passed only while the meeting is in progress; otherwise it is null.
      obj.Setup(value, (confidenceID, flag) => dataController.OverrideParticipant(currentMeeting.GetCompositeKey(), confidenceID, flag),
        dataController.IsMeetingInProgress(currentMeeting) ? u => onRequestVerify.Invoke(u, interactionType) : null);
    }

    private void Update()
    {
      UpdateParticipantObjects();
    }

    private void Start()
    {
      UpdateParticipantObjects(true);
    }

    private void UpdateParticipantObjects(bool forceUpdate = false)
    {
      IReadOnlyList<TinyUserConfidence> participants = dataController.GetParticipants(currentMeeting);
      // Returns early unless the list reference or the search text changed, or an update is
      // forced, so the per-frame Update call is cheap.
      if (participants == lastParticipants && lastSearchText == searchBar.SearchText && !forceUpdate)
      {
        return;
      }

      lastParticipants = participants;
      // A null list means participants are still loading, but loading is shown only for meetings
      // with a valid link.
      loadingObject.SetActive(participants == null && hasValidMeeting);
      noParticipantsObject.SetActive(participants != null && participants.Count == 0 && hasValidMeeting);
      // A null list counts as 0, so with the default minimum of 2 the search bar appears only for
      // two or more participants.
      searchBarContainer.SetActive((participants?.Count).GetValueOrDefault() >= minParticipantsForSearchBar && participants != null);
      if (!searchBarContainer.activeSelf)
      {
        // A hidden search bar is cleared so a stale filter can't stay applied.
        searchBar.Clear();
      }
      searchBar.FormatPlaceholderText(participants != null ? participants.Count : 0);
      lastSearchText = searchBar.SearchText;
      bool searchActive = !string.IsNullOrWhiteSpace(lastSearchText);
      // Each participant is tagged with a primary match on name or email and a secondary match on
      // status, long status, city, region or country, ignoring case. Anyone matching either is
      // kept, and primary matches are sorted first; for example, a search for "lon" puts a
      // participant named Lona ahead of one whose city is London.
      IReadOnlyList<TinyUserConfidence> listToUse = participants != null && searchActive
        ? participants.Select(c => (c, (c.Name??"").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase) || (c.EmailAddress ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase),
              (c.Status ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase) || (c.LongStatus ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase) || (c.City ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase) || (c.Region ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase) || (c.Country ?? "").Contains(lastSearchText, System.StringComparison.OrdinalIgnoreCase)))
      .Where(t => t.Item2 || t.Item3)
      .OrderByDescending(t => t.Item2).Select(t => t.Item1)
      .ToList()
        : participants;
      mainParticipants.UpdateParticipants(listToUse?.Where(p => p.WarningLevel.GetSignalState() != SignalState.None));
      notEvaluatedParticipants.UpdateParticipants(listToUse?.Where(p => p.WarningLevel.GetSignalState() == SignalState.None));
      // The "no results" message appears only when a search filters a non-empty list down to
      // nothing.
      noSearchResultsObject.SetActive(searchActive && participants != null && participants.Any() && (listToUse == null || !listToUse.Any()));
      if (noSearchResultsObject.activeSelf)
      {
        if (noSearchResultsTemplate == null)
        {
          // The label's original text is captured once and used as the format template, with {0}
          // replaced by the search text.
          noSearchResultsTemplate = noSearchResultsText.text;
        }
        noSearchResultsText.text = string.Format(noSearchResultsTemplate, lastSearchText);
      }
    }
  }
}
