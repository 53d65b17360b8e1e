/*
 * Tracks the email module's signal. It takes its color from the confidences passed to
 * OnConfidencesUpdated and asks the manager to switch to this context when an email is selected or
 * evaluated. It reports activity only while an evaluation carries a warning. When the context is
 * deactivated or dismissed, it drops back to None, but it leaves the Loading state alone.
 */
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;

namespace Elrelio.Client.Services.Contexts
{
    /// <summary>
    /// The email "management" context.
    /// </summary>
    public class EmailContext : SignalContext
    {
        /// <inheritdoc />
        public override string DisplayName => "Email";

        /// <summary>
        /// Set only by OnConfidencesUpdated and DismissActiveEmail, and exposed through
        /// ActivityState.
        /// </summary>
        private ActivityState activityState;

        /// <inheritdoc />
        public override void UpdateFromConfig(UserConfig config, bool isConnected)
        {
            // Accessibility needs a connection and the "email" module enabled in the config.
            Accessible = isConnected && config.IsModuleEnabled("email");
            gameObject.SetActive(Accessible);
        }

        public void OnConfidencesUpdated(IReadOnlyList<TinyUserConfidence> confidences,
            EmailDataController.UpdateSource source)
        {
            // Selection and evaluation updates force activation even when the color is unchanged.
            // Other update sources switch contexts only if the new state is urgent.
            SetSignalState(
                confidences.GetSignalState(),
                forceActivate: source is EmailDataController.UpdateSource.EmailSelection or EmailDataController.UpdateSource.EmailEvaluation);

            if (source == EmailDataController.UpdateSource.EmailEvaluation && confidences != null)
            {
                // Any confidence with a WarningLevel above zero marks activity and requests
                // enforced activity for this frame.
                if (confidences.Any(c => c.WarningLevel > 0))
                {
                    activityState = ActivityState.InProgress;
                    EnforceActivity();
                }
                else
                {
                    activityState = ActivityState.NotApplicable;
                }
            }
            else
            {
                activityState = ActivityState.NotApplicable;
            }
        }

        /// <inheritdoc />
        public override string GetTrayIconTooltip()
        {
            // Replaces the base "No Active" wording with "NIK - No Selected Email" when nothing is
            // selected.
            return SignalState == SignalState.None ? $"NIK - No Selected {DisplayName}" : base.GetTrayIconTooltip();
        }

        /// <inheritdoc />
        public override ActivityState ActivityState => activityState;

        /// <inheritdoc/>
        public override void OnContextDeactivate()
        {
            base.OnContextDeactivate();
            DismissActiveEmail();
        }

        public void DismissActiveEmail()
        {
            // Keeps Loading so that dismissing before the first data arrives does not hide the
            // loading state.
            if (SignalState != SignalState.Loading)
            {
                activityState = ActivityState.None;
                SetSignalState(SignalState.None);
            }
        }

        private void Awake()
        {
            SetSignalState(SignalState.Loading);
        }
    }
}
