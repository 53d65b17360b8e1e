/*
 * Fills one participant row from a TinyUserConfidence. Setup stores the data and two callbacks,
 * then writes name, email, findings, location and status into ConfidenceObjectHandler. It also
 * loads the avatar and status images and decides whether the verify and report controls show. The
 * two ReportButton children call back into Report, which runs the report callback as a nested
 * coroutine with the user's confidence id; the verify control calls OpenRequestVerify. Clear
 * blanks the same fields and collapses the row, and the view-connections button opens an admin URL
 * built for the user's email.
 */
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(RectTransform))]
    public class ParticipantObjectHandler : MonoBehaviour
    {
        [HeaderAttribute("UI References")]
        [field: SerializeField]
        public ConfidenceObjectHandler ConfidenceObjectHandler { get; private set; }
        [SerializeField]
        private GameObject locationObject;
        [SerializeField]
        private TextMeshProUGUI locationText;
        [SerializeField]
        private GameObject reportContainer;
        [SerializeField]
        private Button viewConnectionsButton;
        [SerializeField]
        private ReportButton greenButton;
        [SerializeField]
        private ReportButton redButton;
        [SerializeField]
        private GameObject verifyObject;

        /// <summary>
        /// Set by Setup; takes the user confidence id and a report flag and returns the coroutine
        /// that Report yields on.
        /// </summary>
        private Func<string, int, IEnumerator> reportFunc;
        private Action<TinyUserConfidence> requestVerifyFunc;

        /// <summary>
        /// Report buttons are hidden for a user with this id (see ShouldShowReportButtons).
        /// </summary>
        private const string BOT_USERID = "11111111-1111-1111-1111-111111111111";
        //Probably shouldn't hardcode like this, but this is the mask we use to identify deepfakes
        private const Int64 DEEPFAKE_MASK = 549755813888;

        /// <summary>
        /// Static, so every row shares one logger.
        /// </summary>
        private static readonly ICustomLogger logger = new PrefixedLogger(nameof(ParticipantObjectHandler));

        public TinyUserConfidence UserData { get; private set; }

        /// <summary>
        /// Re-requests the images when the row is re-enabled; before the first Setup, UserData is
        /// null and ReloadImages does nothing.
        /// </summary>
        private void OnEnable()
        {
            ReloadImages();
        }

        public void Setup(TinyUserConfidence data, Func<string, int, IEnumerator> reportFunc, Action<TinyUserConfidence> requestVerifyFunc)
        {
            UserData = data;
            this.reportFunc = reportFunc;
            this.requestVerifyFunc = requestVerifyFunc;

            // Clearing first stops a reused row from collecting one listener per Setup call, which
            // would open the page once per stacked listener on a single click.
            viewConnectionsButton.onClick.RemoveAllListeners();
            viewConnectionsButton.onClick.AddListener(() => OnViewConnections(data.EmailAddress));

            // OpenRequestVerify calls the callback with no null check. It is reached only through
            // this button, which shows only when IsPellaNo is set and a callback was given.
            bool showVerifyButton = data.IsPellaNo && requestVerifyFunc != null;
            verifyObject.SetActive(showVerifyButton);
            ConfidenceObjectHandler.SetPrimaryText(data.Name);
            ConfidenceObjectHandler.SetSecondaryText(data.EmailAddress);
            ConfidenceObjectHandler.SetFindingsText(data.LongStatus);
            locationText.text = CombineLocation(data.City, data.Region, data.Country);
            // The location row is hidden when city, region and country are all empty, since
            // CombineLocation then returns "".
            locationObject.SetActive(!string.IsNullOrEmpty(locationText.text));
            
            // Called after UserData is assigned, so the images requested are the new user's.
            ReloadImages();

            ConfidenceObjectHandler.SetStatusText(data.Status ?? "");
            ConfidenceObjectHandler.UpdateSafetyColors(data.StatusColor);

            bool showReportButtons = ShouldShowReportButtons();
            reportContainer.SetActive(showReportButtons);
            // The buttons get this handler so their clicks route through Report, and the data so
            // each can work out its own label and interactability.
            greenButton.Setup(this, data);
            redButton.Setup(this, data);

            // Runs last so the collapsible element measures the height after every text and
            // visibility change above.
            ConfidenceObjectHandler.CollapseElement.RefreshHeight();
        }

        /// <summary>
        /// UserData and the callbacks are kept, so a later OnEnable still reloads the previous
        /// user's images.
        /// </summary>
        public void Clear()
        {
            ConfidenceObjectHandler.SetPrimaryText("");
            ConfidenceObjectHandler.SetSecondaryText("");
            ConfidenceObjectHandler.SetFindingsText("");
            ConfidenceObjectHandler.SetStatusText("");
            ConfidenceObjectHandler.UpdateSafetyColors(null);
            locationObject.SetActive(false);
            locationText.text = "";
            ConfidenceObjectHandler.AvatarImage.Clear();
            ConfidenceObjectHandler.SafetyIcon.Clear();
            ConfidenceObjectHandler.CollapseElement.SetExpandedInstant(false);
        }

        private bool ShouldShowReportButtons()
        {
            // True only when the user id is not the constant bot id, the user is not social, and
            // StatusFlags shares no bits with the mask; a null StatusFlags counts as 0.
            return UserData.UserId != BOT_USERID && !UserData.IsSocial && (UserData.StatusFlags.GetValueOrDefault() & DEEPFAKE_MASK) == 0;
        }

        private void ReloadImages()
        {
            if (this.UserData != null)
            {
                ConfidenceObjectHandler.AvatarImage.SetUrl(this.UserData.ProfileImageUrl);
                ConfidenceObjectHandler.SafetyIcon.SetUrl(this.UserData.StatusIconUrl);
            }
        }

        public IEnumerator Report(int flag)
        {
            // Yielding the returned IEnumerator runs it as a nested coroutine, so the caller
            // resumes only when the report finishes; with no callback it yields null and resumes
            // on the next frame.
            yield return reportFunc?.Invoke(UserData.UserConfidenceId, flag);
        }

        public void OpenRequestVerify()
        {
            requestVerifyFunc(UserData);
        }

        /// <summary>
        /// The button is disabled across the await so repeated clicks do not start overlapping
        /// lookups; Unity's boolean check on the button is false once it has been destroyed, which
        /// guards both the disable and the re-enable.
        /// </summary>
        async void OnViewConnections(string email)
        {
            if (viewConnectionsButton)
            {
                viewConnectionsButton.interactable = false;
            }

            string adminPage = await SensorServiceProvider.Service.GetAdminPageAsync();
            string userConnectionsUrl = SensorService.BuildUserConnectionsUrl(adminPage, email);
            if (!string.IsNullOrWhiteSpace(userConnectionsUrl))
            {
                Application.OpenURL(userConnectionsUrl);
            }
            else
            {
                logger.LogError("[Participant] View-Connections url build failed.");
            }

            if (viewConnectionsButton)
            {
                viewConnectionsButton.interactable = true;
            }
        }

        public static string CombineLocation(string city, string region, string country)
        {
            // Empty and null parts are dropped before joining. Example: ("Paris", null, "France")
            // gives "Paris, France", and three empty parts give "".
            return string.Join(", ", new[] { city, region, country }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
