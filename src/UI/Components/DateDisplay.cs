/*
 * Shows the date of the data controller's last meeting refresh, re-reading it every frame, and
 * hides the label until a refresh has happened.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// Simple component that will calculate and set the current date when activated.
    /// </summary>
    public class DateDisplay : MonoBehaviour
    {
        #region Variables

        [SerializeField] private TMP_Text dateText;
        [SerializeField] private MeetingDataController dataController;

        private float opaqueAlpha;

        #endregion

        #region MonoBehaviour

        private void Start()
        {
            opaqueAlpha = dateText.alpha;
            UpdateText();
        }

        private void Update()
        {
            UpdateText();
        }

        #endregion

        #region Private API

        /// <summary>
        /// A default DateTime means no refresh yet, so the text component is disabled. Otherwise
        /// the format gives the full weekday name, the full month name and the day without a
        /// leading zero, in the current culture.
        /// </summary>
        private void UpdateText()
        {
            var date = dataController.LastMeetingRefresh;
            dateText.enabled = date != default;

            if (dateText.enabled)
                dateText.text = date.ToString("dddd, MMMM d");
        } 

        #endregion
    }
}
