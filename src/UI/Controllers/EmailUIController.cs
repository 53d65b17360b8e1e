/*
 * Shows the confidence entries for the participants of the selected email as a pooled list, and
 * switches placeholder objects for an empty result, a pipe error, a pending email selection and an
 * Outlook connection error. A refresh runs on enable, or when confidences change while the
 * component is active. Each refresh first records which existing rows are expanded, by position,
 * and then passes the new confidences to UpdateListItems. The overrides below tell the base list
 * how to create, release, reuse, fill, key and measure rows. The Outlook error banner is throttled
 * by a cooldown that starts each time it is dismissed.
 */
using System;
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
    public class EmailUIController : OptimizedListController<TinyUserConfidence, ParticipantObjectHandler>
    {
        [Header("References")]
        [SerializeField] private EmailDataController dataController;
        [SerializeField] private ParticipantObjectHandler participantPrefab;
        [SerializeField] private Transform participantsContainer;
        
        [SerializeField] private GameObject noEmailObject;
        [SerializeField] private GameObject noPipeObject;
        [SerializeField] private GameObject loadingObject;
        [SerializeField] private GameObject outlookErrorObject;
        /// <summary>
        /// Raised when a participant row asks for verification, with that row's confidence and the
        /// configured interactionType string.
        /// </summary>
        [SerializeField] private UnityEvent<TinyUserConfidence, string> onRequestVerify;

        [SerializeField] private string interactionType;
        
        [Header("Settings")]
        [SerializeField] private float defaultConfidenceHeight = 50;

        /// <summary>
        /// Measured in seconds against Time.realtimeSinceStartupAsDouble; with 3600, a dismissal at
        /// 100 s keeps the banner hidden until 3700 s.
        /// </summary>
        [SerializeField] private float outlookErrorCooldown = 3600;

        /// <summary>
        /// Expanded flags indexed by list position, captured before each list update and read back
        /// through IsListValuePersistent; the list only grows.
        /// </summary>
        private List<bool> participantsExpanded = new List<bool>();

        /// <summary>
        /// Starting at double.MinValue makes the difference with any current time far above the
        /// cooldown, so the first error always shows.
        /// </summary>
        private double lastOutlookErrorDismiss = double.MinValue;
        
        private void OnEnable()
        {
            UpdateParticipantObjects();
        }

        /// <summary>
        /// Calls that arrive while inactive are dropped, because OnEnable rebuilds from the data
        /// controller's current state anyway.
        /// </summary>
        public void OnConfidencesUpdated()
        {
            if (!isActiveAndEnabled)
                return;
            UpdateParticipantObjects();
        }

        /// <summary>
        /// Only the "connect" and "error" statuses act; any other status leaves the banner
        /// unchanged.
        /// </summary>
        public void OnOutlookStatus(OutlookStatusPipeMessage msg)
        {
            if (msg.Status == "connect")
            {
                DismissOutlookError();
            }
            else if (msg.Status == "error")
            {
                DisplayOutlookError();
            }
        }

        /// <summary>
        /// Shows the banner only once the cooldown has passed since the last dismissal; after a
        /// dismissal at 200 s with a 3600 s cooldown, an error at 1000 s stays hidden and one at
        /// 3800 s shows.
        /// </summary>
        public void DisplayOutlookError()
        {
            // Handle cooldown
            if (Time.realtimeSinceStartupAsDouble - lastOutlookErrorDismiss >= outlookErrorCooldown)
                outlookErrorObject.SetActive(true);
        }

        /// <summary>
        /// A "connect" status also goes through here, so it restarts the cooldown just like a user
        /// dismissal.
        /// </summary>
        public void DismissOutlookError()
        {
            outlookErrorObject.SetActive(false);
            lastOutlookErrorDismiss = Time.realtimeSinceStartupAsDouble;
        }

        private void UpdateParticipantObjects()
        {
            IReadOnlyList<TinyUserConfidence> confidences = dataController.Confidences;
            EmailDataController.UpdateSource source = dataController.LastUpdateSource;
            
            // A null list means nothing is known yet, so the no-email placeholder appears only for
            // a non-null empty list.
            noEmailObject.SetActive(confidences != null && confidences.Count == 0);
            noPipeObject.SetActive(source == EmailDataController.UpdateSource.Error);
            loadingObject.SetActive(source == EmailDataController.UpdateSource.EmailSelection);

            // Null is then treated as empty so that any existing rows are removed.
            if (confidences == null)
                confidences = new List<TinyUserConfidence>();

            // Persistence preparation
            if (participantsExpanded.Count < listValues.Count)
                participantsExpanded.AddRange(Enumerable.Repeat(false, listValues.Count - participantsExpanded.Count));

            // Persistence fetch
            for (int i = 0; i < listValues.Count; i++)
            {
                // Rows that cannot be found for a value count as collapsed.
                var obj = FindListObject(listValues[i]);
                // Flags are stored by index, not by key, so after a reorder a flag goes to
                // whichever value now sits at that position.
                participantsExpanded[i] = obj != null
                    ? obj.ConfidenceObjectHandler.CollapseElement.IsExpanded
                    : false; // canonically false
            }
            
            // Update list
            UpdateListItems(confidences);
        }

        #region OptimizedListController Implementation

        protected override ParticipantObjectHandler CreateListObject()
        {
            // Passing false keeps the prefab's local layout values when parenting under the
            // container.
            return Instantiate(participantPrefab, participantsContainer, false);
        }

        protected override void ReleaseListObject(ParticipantObjectHandler obj)
        {
            // Rows are hidden and cleared instead of destroyed, so ReacquireListObject can reuse
            // them later.
            obj.gameObject.SetActive(false);
            obj.Clear();
        }

        protected override void ReacquireListObject(ParticipantObjectHandler obj)
        {
            obj.gameObject.SetActive(true); // set active for these
        }
        
        protected override void DestroyListObject(ParticipantObjectHandler obj)
        {
            Destroy(obj.gameObject);
        }

        protected override void UpdateListObject(ParticipantObjectHandler obj, TinyUserConfidence value, int index)
        {
            // The verify callback captures interactionType, and the expansion recorded for this
            // index is then applied instantly, without animation.
            obj.Setup(
                value,
                dataController.OverrideParticipant,
                v => onRequestVerify.Invoke(v, interactionType));
            obj.ConfidenceObjectHandler.CollapseElement.SetExpandedInstant(IsListValuePersistent(value, index));
        }

        protected override string GetListKey(TinyUserConfidence value)
        {
            return value.UserConfidenceId;
        }

        protected override TinyUserConfidence GetListValue(ParticipantObjectHandler obj)
        {
            return obj.UserData;
        }

        /// <summary>
        /// Fixed estimate used when no row exists for the value yet; the row overload below returns
        /// the real height, which includes any expansion.
        /// </summary>
        protected override float GetHeight(TinyUserConfidence value)
        {
            return defaultConfidenceHeight;
        }

        protected override float GetHeight(ParticipantObjectHandler obj)
        {
            return obj.ConfidenceObjectHandler.CollapseElement.Height;
        }

        protected override bool IsListObjectPersistent(ParticipantObjectHandler obj)
        {
            // A row that is even partly expanded counts as persistent.
            return obj.ConfidenceObjectHandler.CollapseElement.IsPartiallyExpanded;
        }

        protected override bool IsListValuePersistent(TinyUserConfidence value, int index)
        {
            // Indexes beyond the recorded flags count as collapsed; with 3 flags, index 5 returns
            // false.
            if (index >= participantsExpanded.Count)
                return false;
            return participantsExpanded[index];
        }

        #endregion
    }
}
