using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.UpdateRate
{
    /// <summary>
    /// A component added to the tree of a CanvasChangeDetectorRoot's GameObject,
    /// that determines whether the UI drawn by the Canvas has changed.
    ///
    /// The canvas will be redrawn whenever the MarkDirty method on this object is called.
    /// The root checks for any dirty component each N frames,
    /// and the canvas is redrawn if any full tree hierarchy's object is dirty.
    ///
    /// The UI objects are checked for common changes that affect the entire canvas layer, like
    /// image colour, text alignment, rect transform position, visibility (on any parent), etc.
    ///
    /// Custom components on objects can call the marking methods to inform Unity to repaint the canvas -
    /// e.g. when a collider's state or size changes.
    /// </summary>
    public class CanvasChangeDetector : MonoBehaviour
    {
        private CanvasChangeDetectorRoot root;
        private CanvasRenderer canvasRenderer;
        private Graphic graphic;
        private RectTransform rectTransform;

        private Color lastColor;
        private float lastAlpha;

        private bool childrenDirty;

        /// <summary>
        /// The equality check ends the recursion. UpdateChildren visits this object too, since
        /// GetComponentsInChildren includes itself, and every child repeats the walk for its own
        /// subtree.
        /// </summary>
        public void SetRoot(CanvasChangeDetectorRoot root)
        {
            if (this.root == root)
            {
                return;
            }
            
            this.root = root;
            UpdateChildren();
            MarkDirty();
        }

        /// <summary>
        /// Graphic rebuild callbacks mark dirty at once, whatever the detection interval. OnDestroy
        /// must unregister the same delegates.
        /// </summary>
        void Start()
        {
            graphic = GetComponent<Graphic>();
            rectTransform = GetComponent<RectTransform>();
            canvasRenderer = GetComponent<CanvasRenderer>();

            if (graphic != null)
            {
                graphic.RegisterDirtyLayoutCallback(MarkDirty);
                graphic.RegisterDirtyMaterialCallback(MarkDirty);
                graphic.RegisterDirtyVerticesCallback(MarkDirty);
            }
        }

        void OnDestroy()
        {
            if (graphic != null)
            {
                graphic.UnregisterDirtyLayoutCallback(MarkDirty);
                graphic.UnregisterDirtyMaterialCallback(MarkDirty);
                graphic.UnregisterDirtyVerticesCallback(MarkDirty);
            }
        }

        void LateUpdate()
        {
            // Runs before the interval check so children added since the last frame get detectors
            // even on skipped frames.
            if (childrenDirty)
            {
                UpdateChildren();
            }

            // Needs root set and an interval of at least 1. With 10, the checks below run only on
            // frames divisible by 10.
            if (Time.frameCount % root.UpdateDetectionInterval != 0)
            {
                return;
            }

            // RectTransform position/scale/rotation
            if (rectTransform != null && rectTransform.hasChanged)
            {
                rectTransform.hasChanged = false; // consume change
                MarkDirty();
            }

            // CanvasRenderer color/alpha change (e.g. fading)
            if (canvasRenderer != null)
            {
                Color col = canvasRenderer.GetColor();
                // Inherited alpha catches fades from a parent CanvasGroup that leave this
                // renderer's own colour unchanged.
                float alpha = canvasRenderer.GetInheritedAlpha();

                if (col != lastColor || alpha != lastAlpha)
                {
                    MarkDirty();
                    lastColor = col;
                    lastAlpha = alpha;
                }
            }
        }

        /// <summary>
        /// AddComponent runs OnEnable before SetRoot, so root is still null then, and SetRoot does
        /// that first propagation itself.
        /// </summary>
        void OnEnable()
        {
            if (root != null)
            {
                UpdateChildren();
                MarkDirty();
            }
        }

        void OnDisable()
        {
            MarkDirty();
        }

        void OnTransformChildrenChanged()
        {
            childrenDirty = true;
        }

        void OnRectTransformDimensionsChange()
        {
            MarkDirty();
        }

        private void UpdateChildren()
        {
            childrenDirty = false;
            
            var childTransforms = GetComponentsInChildren<RectTransform>(true);
            foreach (var child in childTransforms)
            {
                var childDetector = child.gameObject.GetComponent<CanvasChangeDetector>();
                if (childDetector == null)
                {
                    childDetector = child.gameObject.AddComponent<CanvasChangeDetector>();
                }
                childDetector.SetRoot(root);
            }
        }

        public void MarkDirty()
        {
            if (root != null)
            {
                root.MarkDirty();
            }
        }
    }
}
