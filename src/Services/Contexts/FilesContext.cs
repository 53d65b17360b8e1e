/*
 * Derives the files module's signal from the data provider's tracked files, recomputing it every
 * frame in Update. The overall state is the highest state among active files. Each file's
 * AlertedState records the last state it was alerted for, so a change triggers enforced activity
 * and a forced activation only once. DefaultExecutionOrder(1) makes its Update run after the other
 * scripts.
 */
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.Services.Contexts
{
    /// <summary>
    /// The files "management" context.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class FilesContext : SignalContext
    {
        /// <summary>
        /// Serialized controller used as the data provider, unless the provider was already set
        /// before Awake.
        /// </summary>
        [SerializeField]
        private FilesDataController dataController;
        private IFilesDataProvider dataProvider;

        /// <inheritdoc />
        public override string DisplayName => "File";

        private void Awake()
        {
            dataProvider ??= dataController;
        }

        /// <inheritdoc />
        public override string GetTrayIconTooltip()
        {
            return SignalState == SignalState.Loading
                ? $"NIK - Evaluating {DisplayName}s"
                : base.GetTrayIconTooltip();
        }

        /// <inheritdoc />
        public override void UpdateFromConfig(UserConfig config, bool isConnected)
        {
            Accessible = isConnected && config != null;
            gameObject.SetActive(Accessible);
        }

        /// <inheritdoc />
        public override ActivityState ActivityState
        {
            get
            {
                // Returns None when the state is None, NotApplicable for other data-less states,
                // and InProgress while loading or while a file has data.
                if (!SignalState.HasData() && SignalState != SignalState.Loading)
                {
                    return SignalState != SignalState.None
                        ? ActivityState.NotApplicable
                        : ActivityState.None;
                }

                return ActivityState.InProgress;
            }
        }

        private void UpdateSignalState()
        {
            IEnumerable<FileEvaluationContainer> activeDataSets =
                dataProvider.TrackedFiles.Where(d => d.Active); // A cheap safety in case something isn't cleaned up properly
            // Takes the maximum of the per-file states, or None when no file is active.
            SignalState newSignalState =
                activeDataSets.Select(d => GetSignalState(d)).DefaultIfEmpty(SignalState.None).Max();

            // Check for changes in the data, mark them as alerted
            IEnumerable<FileEvaluationContainer> updatedFiles = activeDataSets.Where(d => d.AlertedState != GetSignalState(d));
            // Only files whose state differs from their last alerted state count here, and
            // Undefined means nothing changed. This is computed before the loop below, so it
            // reflects the states before they are marked.
            SignalState enforceState = updatedFiles.Select(d => GetSignalState(d))
                .DefaultIfEmpty(SignalState.Undefined).Max();
            foreach (FileEvaluationContainer file in updatedFiles)
            {
                // Records the alerted state so the same change does not re-enforce activity on the
                // next frame.
                file.AlertedState = GetSignalState(file);
            }

            if (enforceState != SignalState.Undefined)
            {
                EnforceActivity();
            }

            // Activation is soft when the overall maximum differs from the changed files' maximum.
            // For example, if one file turns Green while another is already Red, the overall state
            // is Red and the changed maximum is Green, so the switch is soft.
            SetSignalState(newSignalState,
                forceActivate: enforceState != SignalState.Undefined,
                softActivate: newSignalState != enforceState);
        }

        private SignalState GetSignalState(FileEvaluationContainer file)
        {
            // Processing is checked first, so a file that is still processing shows Loading
            // whatever its other flags say.
            if (file.IsProcessing)
            {
                return SignalState.Loading;
            }

            if (file.Completed)
            {
                return file.Confidence.WarningLevel.GetSignalState();
            }

            // An errored file that has not completed counts as Amber.
            if (file.HasError)
            {
                return SignalState.Amber;
            }

            return SignalState.Undefined;
        }

        private void Update()
        {
            // Runs every frame, after Awake has set the provider, so the state follows the files.
            UpdateSignalState();
        }
    }
}
