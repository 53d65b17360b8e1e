/*
 * Keeps a UI panel's height inside a bounding rect. Update re-registers the panel for a layout
 * rebuild every frame, and in the post-layout pass Resize sets the height to the smaller of two
 * values: the preferred layout height, optionally capped by maxHeight, and the bounds height minus
 * a buffer on each side. The bounds come from boundsRect when it is set and from the parent
 * otherwise. The buffer can fall back to the padding of a WindowDragManager that Awake finds on
 * this object or an ancestor. Width is left unchanged.
 */
using Elrelio.Client.Window.Dragging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elrelio.Client.UI.Utility.UIUtility;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// Makes this Update run after scripts that keep the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class PanelSizer : UIBehaviour, ICanvasElement
    {
        /// <summary>
        /// May be null when there is no such component on this object or an ancestor; Buffer then
        /// uses the serialized value as it is.
        /// </summary>
        private WindowDragManager dragManager;

        [Tooltip("Rect defining the bounds of this panel, can be anywhere in the UI")]
        [SerializeField]
        private RectTransform boundsRect;

        [Tooltip("Minimum distance this panel must be from window edges. If -1 the drag padding is used")]
        [SerializeField]
        private float buffer;

        [Tooltip("Max height of this panel. If 0, the max height is unrestricted but still fits to window bounds.")]
        [SerializeField]
        private float maxHeight = 0f;

        /// <summary>
        /// Size set by the previous Resize, so the forced rebuild only runs when the size actually
        /// changes rather than on every frame's registration.
        /// </summary>
        private Vector2 lastSizeDelta;

        public RectTransform BoundsRect => boundsRect;
        Transform ICanvasElement.transform => transform;
        /// <summary>
        /// Example: buffer -1 with a manager gives IdealPadding, buffer 8 always gives 8, and
        /// buffer -1 with no manager returns -1.
        /// </summary>
        public float Buffer => buffer < 0f && dragManager != null ? dragManager.IdealPadding : buffer;

        public void Resize()
        {
            RectTransform rt = (RectTransform)transform;
            RectTransform parent = (RectTransform)transform.parent;

            // The world rect is divided by the parent's x scale to get the parent's local units,
            // which sizeDelta uses. Example: bounds 800 world units tall with a parent scale of 2
            // gives 400.
            Rect boundsWorldRect = boundsRect != null ? boundsRect.GetWorldRect() : parent.GetWorldRect();
            float boundsHeight = boundsWorldRect.height / parent.lossyScale.x;
            float preferredHeight = LayoutUtility.GetPreferredHeight(rt);
            if (maxHeight > 0f && preferredHeight > maxHeight)
            {
                preferredHeight = maxHeight;
            }

            // Continuing the example: buffer 10 is taken from both top and bottom, leaving 380. A
            // preferred height of 500 with maxHeight 450 becomes 450, so the new height is
            // min(380, 450) = 380.
            float newHeight = Mathf.Min(boundsHeight - (Buffer * 2f), preferredHeight);
            Vector2 newSizeDelta = new Vector2(rt.sizeDelta.x, newHeight);
            rt.sizeDelta = newSizeDelta;
            if (lastSizeDelta != rt.sizeDelta)
            {
                lastSizeDelta = rt.sizeDelta;
                // Rebuilds at once so children and later layout readers see the new height in this
                // same canvas update.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
        }

        /// <summary>
        /// Empty because ICanvasElement requires it; there is nothing to do after the graphic
        /// update.
        /// </summary>
        public void GraphicUpdateComplete()
        {
        }

        /// <summary>
        /// Empty for the same reason; there is nothing to do after the layout update.
        /// </summary>
        public void LayoutComplete()
        {
        }

        public void Rebuild(CanvasUpdate executing)
        {
            // Acts only in PostLayout, so the preferred height read in Resize reflects the layout
            // already computed in this canvas update.
            if (executing != CanvasUpdate.PostLayout)
            {
                return;
            }

            Resize();
        }

        protected override void Awake()
        {
            dragManager = GetComponentInParent<WindowDragManager>();
        }

        private void Update()
        {
            // Registering every frame makes Rebuild, and so Resize, run on each canvas update,
            // which picks up changes to content or window size.
            CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
        }
    }
}
