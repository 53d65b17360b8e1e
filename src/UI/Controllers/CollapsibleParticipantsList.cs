using Elrelio.Client.Data.Shared;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Utility;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Controllers
{
    /// <summary>
    /// A list of meeting participants, with the ability to collapse into a single slice showing a progress bar.
    ///
    /// The entire list can also collapse to a slice with one large segment by scaling the height lerp to 0.
    ///
    /// This list is intended to show all participants only, not the progress of the task itself, which should
    /// be a single element in a header UI.
    /// </summary>
    public class CollapsibleParticipantsList : OptimizedListController<TinyUserConfidence, ParticipantObjectHandler>
    {
        [SerializeField] private MeetingParticipantsController participantsController;

        [SerializeField] private ParticipantObjectHandler participantPrefab;
        [SerializeField] private Transform contentContainer;
        [SerializeField] private MonoBehaviour maskComponent;

        [SerializeField] private float defaultConfidenceHeight = 50f;

        public float HeightLerp { get; private set; } = 1f;

        /// <summary>
        /// Unchanged values skip the relayout. At 0 the content is deactivated. The mask works only
        /// below 1, so a fully expanded list draws unmasked. The current values are laid out again.
        /// </summary>
        public void SetHeightLerp(float t)
        {
            if (HeightLerp == t)
            {
                return;
            }

            HeightLerp = t;
            contentContainer.gameObject.SetActive(HeightLerp > 0f);
            if (maskComponent != null)
            {
                maskComponent.enabled = HeightLerp < 1f;
            }
            UpdateListItems(listValues);
        }
        
        public virtual void UpdateParticipants(IEnumerable<TinyUserConfidence> participants)
        {
            UpdateListItems(participants);
        }

        /// <summary>
        /// Four items at 50 each with a lerp of 0.25 give 200 × 0.25 = 50.
        /// </summary>
        protected override float ProcessHeight(float totalHeight)
        {
            return totalHeight * HeightLerp;
        }

        protected override ParticipantObjectHandler CreateListObject()
        {
            return Instantiate(participantPrefab, contentContainer);
        }

        /// <summary>
        /// Released objects are hidden and cleared, not destroyed, so ReacquireListObject can show
        /// them again.
        /// </summary>
        protected override void ReleaseListObject(ParticipantObjectHandler obj)
        {
            obj.gameObject.SetActive(false);
            obj.Clear();
        }

        protected override void ReacquireListObject(ParticipantObjectHandler obj)
        {
            obj.gameObject.SetActive(true);
        }

        protected override void DestroyListObject(ParticipantObjectHandler obj)
        {
            Destroy(obj.gameObject);
        }

        protected override void UpdateListObject(ParticipantObjectHandler obj, TinyUserConfidence value, int index)
        {
            participantsController.SetupListObject(obj, value);
        }

        /// <summary>
        /// Participants are matched across updates by UserConfidenceId.
        /// </summary>
        protected override string GetListKey(TinyUserConfidence value)
        {
            return value.UserConfidenceId;
        }

        protected override TinyUserConfidence GetListValue(ParticipantObjectHandler obj)
        {
            return obj.UserData;
        }

        /// <summary>
        /// Values without an object use a fixed height. The object overload reads the collapse
        /// element's current height, so animating items report their current size.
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
            return obj.ConfidenceObjectHandler.CollapseElement.IsPartiallyExpanded;
        }
    }
}
