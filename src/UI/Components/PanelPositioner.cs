/*
 * Places a panel next to targetPositionAnchor while keeping it vertically inside the bounds given
 * by PanelSizer. Update queues the element for a layout rebuild every frame, so Unity calls
 * LayoutComplete after each layout pass. There, the bounds and the target point are converted into
 * the parent's local space, measured from its bottom-left corner. The panel's Y is clamped between
 * the bounds with PanelSizer.Buffer on each side, while X follows the target without clamping.
 */
using System;
using Elrelio.Client.UI.Utility;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(PanelSizer))]
    public class PanelPositioner : UIBehaviour, ICanvasElement
    {
        Transform ICanvasElement.transform => transform;

        [Tooltip("Anchor used to position the panel, can be anywhere in the UI")]
        [SerializeField]
        private RectTransform targetPositionAnchor;

        private PanelSizer panelSizer;

        public void GraphicUpdateComplete() { }

        public void LayoutComplete()
        {
            using var _ = new ProfilerMarker($"{nameof(PanelPositioner)}.LayoutComplete").Auto();
            var selfRect = transform as RectTransform;
            var rootRect = transform.parent as RectTransform;

            var rootWorldRect = (panelSizer.BoundsRect != null ? panelSizer.BoundsRect : rootRect).GetWorldRect();
            var panelMin = (Vector2)rootRect.InverseTransformPoint(rootWorldRect.min);
            var panelMax = (Vector2)rootRect.InverseTransformPoint(rootWorldRect.max);
            // Adding size times pivot turns pivot-relative coordinates into bottom-left-relative
            // ones, e.g. a 400-high parent with pivot 0.5 adds 200.
            panelMin += rootRect.rect.size * rootRect.pivot;
            panelMax += rootRect.rect.size * rootRect.pivot;

            var targetPosition = (Vector2)targetPositionAnchor.position;
            var localTargetPosition = (Vector2)rootRect.InverseTransformPoint(targetPosition);
            localTargetPosition += rootRect.rect.size * rootRect.pivot;
            // Offsetting by the panel size times the anchor's pivot lines the panel up around the
            // target point the same way the anchor is pivoted.
            localTargetPosition -= selfRect.sizeDelta * targetPositionAnchor.pivot;

            selfRect.anchoredPosition =
                new Vector2(localTargetPosition.x,
                    Mathf.Clamp(localTargetPosition.y, panelMin.y + panelSizer.Buffer,
                        panelMax.y - selfRect.sizeDelta.y - panelSizer.Buffer))
                + selfRect.sizeDelta * selfRect.pivot
                - rootRect.rect.size * selfRect.anchorMin;
        }

        public void Rebuild(CanvasUpdate executing) { }

        protected override void Awake()
        {
            panelSizer = GetComponent<PanelSizer>();
        }

        private void Update()
        {
            // Re-registering every frame keeps the panel following an anchor that moves without
            // triggering a layout of its own.
            CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
        }
    }
}
