/*
 * One report button on a participant row, bound to a SignalState. Setup takes the row handler and
 * the user data. A click starts a coroutine that locks the button, runs the handler's Report with
 * that state's user flags, then unlocks it. ApplyState derives interactability, underline and
 * label from the user data and the in-flight flag.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Data;

namespace Elrelio.Client.UI.Components
{
    public class ReportButton : MonoBehaviour
    {
        [SerializeField]
        private Button button;
        [SerializeField]
        private TMP_Text text;

        [SerializeField]
        private string reportText;
        [SerializeField]
        private string reportedText;

        /// <summary>
        /// The state this button reports the user as; its flag value comes from GetUserFlags.
        /// </summary>
        [SerializeField]
        private SignalState affectedSignalState;

        private ParticipantObjectHandler parent;
        /// <summary>
        /// True while a report coroutine runs; keeps the button non-interactable.
        /// </summary>
        private bool waitingForReport = false;

        private TinyUserConfidence userData;

        public void Setup(ParticipantObjectHandler parent, TinyUserConfidence userData)
        {
            this.parent = parent;
            this.userData = userData;
            ApplyState();
        }

        public void OnClick()
        {
            StartCoroutine(ReportCrt());
        }

        private void ApplyState()
        {
            // Not interactable when the user's warning level already maps to this button's state,
            // or while a report is running.
            bool interactable = userData.WarningLevel.GetSignalState() != affectedSignalState && !waitingForReport;
            button.interactable = interactable;
            if (interactable)
            {
                // The bitwise operations add or remove only the underline, so other font styles
                // are kept.
                text.fontStyle |= FontStyles.Underline;
            }
            else
            {
                text.fontStyle &= ~FontStyles.Underline;
            }

            SignalState overridenState = SignalStateUtility.GetOverriddenState(userData.UserFlags);
            // The label follows the override state from UserFlags, not WarningLevel, so the label
            // and the interactability can disagree.
            text.text = overridenState == affectedSignalState ? reportedText : reportText;
        }

        private IEnumerator ReportCrt()
        {
            waitingForReport = true;
            ApplyState();
            int reportFlag = affectedSignalState.GetUserFlags();
            // Waits until the handler's report coroutine has finished before unlocking.
            yield return parent.Report(reportFlag);
            waitingForReport = false;
            ApplyState();
        }

        /// <summary>
        /// Coroutines stop when the object is disabled, so the flag is reset and the state applied
        /// here. Otherwise the button would stay locked after being enabled again.
        /// </summary>
        private void OnDisable()
        {
            waitingForReport = false;
            // Setup may not have run yet, and ApplyState reads userData.
            if (userData != null)
            {
                ApplyState();
            }
        }
    }
}
