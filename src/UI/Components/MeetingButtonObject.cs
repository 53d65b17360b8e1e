/*
 * Shows one calendar event in a meeting list as a clickable row. Initialize fills the title, a
 * "viewing as" email line, the local start and end times and the join label from EventData, and
 * activates one of the past, present or future tags. The email line slides and fades in through a
 * 0 to 1 value, currentT. SetShowEmail sets that value instantly, while hovering animates it along
 * a curve; hover is ignored while showEmail is set. The join button opens the meeting link or the
 * details URL and shows a loading state for joinLoadingTimeout seconds. Clicks on the row are
 * passed to the optional MeetingListController.
 */
using System;
using System.Collections;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Controllers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    [DefaultExecutionOrder(1)]
    public class MeetingButtonObject : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public EventData EventData { get; private set; }
        public EventDataTimeTag TimeTag { get; private set; }
        /// <summary>
        /// Throws a NullReferenceException if read before Initialize has set EventData.
        /// </summary>
        public string Key => EventData.GetCompositeKey();
        public bool ShowEmail => showEmail;

        [Header("Text")]
        [SerializeField]
        private string virtualMeetingJoinText = "Join Meeting";
        [SerializeField]
        private string inPersonJoinText = "View Details";

        [Header("Animation")]
        [SerializeField]
        private float transitionDuration = 0.25f;
        [SerializeField]
        private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [Tooltip("Number of seconds to wait after clicking the join button before it can be clicked again")]
        [SerializeField]
        private float joinLoadingTimeout = 1;

        [Header("References")]
        [SerializeField]
        private TMP_Text meetingNameText;
        [SerializeField]
        private TMP_Text meetingEmailText;
        [SerializeField]
        private TMP_Text meetingTimeText;
        [SerializeField]
        private Vector2 meetingNameOffsetTransition;
        [SerializeField]
        private Vector2 meetingEmailOffsetTransition;
        [SerializeField]
        private Button joinButton;
        [SerializeField]
        private GameObject joinButtonLoading;
        [SerializeField]
        private TMP_Text joinButtonText;

        [Header("Time Display")]
        [SerializeField]
        private GameObject tagPast;
        [SerializeField]
        private GameObject tagPresent;
        [SerializeField]
        private GameObject tagFuture;

        private static ICustomLogger logger = new PrefixedLogger("MeetingButtonObject");
        /// <summary>
        /// The text's alpha as set up in the scene, captured in Awake so that the fade reaches that
        /// opacity rather than full opacity.
        /// </summary>
        private float emailOpacity;
        private Coroutine transitionCrt;
        private float currentT;
        private bool showEmail;
        private MeetingListController controller;

        public void Initialize(EventData eventData, EventDataTimeTag timeTag, MeetingListController controller = null)
        {
            EventData = eventData;
            TimeTag = timeTag;
            this.controller = controller;

            var meetingStartTime = eventData.MeetingStartTime.ToLocalTime();
            var meetingEndTime = eventData.MeetingEndTime.ToLocalTime();

            meetingNameText.text = eventData.Title ?? "";
            meetingEmailText.text = $"viewing as {eventData.EmailAddress}";
            // With the "h:mm tt" format a meeting shows as, for example, "9:05 AM - 10:00 AM".
            meetingTimeText.text = $"{meetingStartTime:h:mm tt} - {meetingEndTime:h:mm tt}";
            joinButtonText.text = eventData.HasValidMeetingLink()
                ? virtualMeetingJoinText : inPersonJoinText;

            UpdateTimeState(TimeTag);
        }

        public void SetShowEmail(bool showEmail)
        {
            // Returning on an unchanged value avoids snapping the line and cancelling a running
            // hover transition for nothing.
            if (this.showEmail == showEmail) return;
            this.showEmail = showEmail;
            TransitionEmail(showEmail, 0);
        }

        private void Awake()
        {
            emailOpacity = meetingEmailText.alpha;
        }

        private void OnEnable()
        {
            // Coroutines stop when the object is disabled, so the transition is snapped to the
            // resting state of showEmail, and the join button is re-enabled in case the loading
            // coroutine was cut off.
            currentT = showEmail ? 1 : 0;
            UpdateTransition(currentT);
            SetJoinButtonEnabled(true);
        }

        public void OnClick()
        {
            if (controller != null)
            {
                controller.OnMeetingButtonClick(this);
            }
        }

        public void OnJoinButton()
        {
            // The loading coroutine starts before the URL is parsed, so the button still recovers
            // after the timeout if new Uri throws on a malformed or relative link.
            StartCoroutine(JoinLoadingCrt());

            if (EventData.HasValidMeetingLink())
            {
                // AbsoluteUri escapes what needs it and keeps escapes already in the link.
                var joinUrl = new Uri(EventData.FullUrl).AbsoluteUri;
                logger.Log($"Joining meeting at {joinUrl}");
                Application.OpenURL(joinUrl);
            }
            else
            {
                logger.Log($"Viewing details at {EventData.Data}");
                Application.OpenURL(EventData.Data);
            }
        }

        private void UpdateTimeState(EventDataTimeTag timeTag)
        {
            tagPast.SetActive(timeTag == EventDataTimeTag.Past);
            tagPresent.SetActive(timeTag == EventDataTimeTag.Present);
            tagFuture.SetActive(timeTag == EventDataTimeTag.Future);
        }

        private IEnumerator JoinLoadingCrt()
        {
            SetJoinButtonEnabled(false);
            yield return new WaitForSeconds(joinLoadingTimeout);
            SetJoinButtonEnabled(true);
        }

        private void SetJoinButtonEnabled(bool enabled)
        {
            joinButton.interactable = enabled;
            joinButtonLoading.SetActive(!enabled);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!showEmail)
            {
                TransitionEmail(true, transitionDuration);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!showEmail)
            {
                TransitionEmail(false, transitionDuration);
            }
        }

        private void TransitionEmail(bool showEmail, float duration)
        {
            // Stopping the previous coroutine keeps two transitions from writing currentT in the
            // same frame.
            if (transitionCrt != null)
            {
                StopCoroutine(transitionCrt);
            }
            var endT = showEmail ? 1 : 0;
            if (duration > 0)
            {
                transitionCrt = StartCoroutine(TransitionEmailCrt(endT, duration));
            }
            else
            {
                currentT = endT;
                UpdateTransition(currentT);
            }
        }

        private IEnumerator TransitionEmailCrt(float endT, float duration)
        {
            var startTime = Time.time;
            // Starting from the current value lets a reversed hover continue from mid-transition,
            // although it still takes the full duration.
            var startT = currentT;
            while (Time.time - startTime < duration)
            {
                // Elapsed time is normalised to 0 to 1 before the curve is applied, e.g. 0.125 s
                // into a 0.25 s transition evaluates the curve at 0.5.
                var normTime = transitionCurve.Evaluate((Time.time - startTime) / duration);
                currentT = Mathf.Lerp(startT, endT, normTime);
                UpdateTransition(currentT);
                yield return null;
            }
            // The loop exits before the normalised time reaches 1, so the end value is set
            // explicitly.
            currentT = endT;
            UpdateTransition(currentT);
        }

        private void UpdateTransition(float t)
        {
            var meetingNameTf = (RectTransform)meetingNameText.transform;
            // Each offset vector holds the start Y in x and the end Y in y, with X fixed at 0,
            // e.g. (0, 10) at t = 0.5 gives y = 5.
            meetingNameTf.anchoredPosition = new Vector2(0,
                Mathf.Lerp(meetingNameOffsetTransition.x, meetingNameOffsetTransition.y, t));

            var meetingEmailTf = (RectTransform)meetingEmailText.transform;
            meetingEmailTf.anchoredPosition = new Vector2(0,
                Mathf.Lerp(meetingEmailOffsetTransition.x, meetingEmailOffsetTransition.y, t));
            // At t = 0 the text is disabled entirely as well as fully transparent.
            meetingEmailText.enabled = t > 0;
            meetingEmailText.alpha = t * emailOpacity;
        }
    }
}
