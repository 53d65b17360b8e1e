// Stand-in for the Unity engine: Canvas, CanvasGroup and CanvasRenderer (state only, nothing is drawn).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> enabledCanvases = new List<Canvas>();

        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = value;
        }

        public float referencePixelsPerUnit
        {
            get => m_ReferencePixelsPerUnit;
            set => m_ReferencePixelsPerUnit = value;
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }

        private void OnEnable()
        {
            enabledCanvases.Add(this);
        }

        private void OnDisable()
        {
            enabledCanvases.Remove(this);
        }

        /// <summary>
        /// Stand-in hook: the player loop calls this once a frame after LateUpdate, where Unity
        /// updates its canvases: each root canvas (screen space overlay) covers the screen, one
        /// world unit a screen pixel, then the pending layout and graphic rebuilds.
        /// </summary>
        public static void StandInRenderCanvases()
        {
            foreach (Canvas canvas in enabledCanvases)
            {
                Vector3 scale = Vector3.one * canvas.scaleFactor;
                Vector2 size = new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
                Vector3 centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                // Set only on a change, as Unity drives them, so the transforms aren't marked changed every frame.
                if (canvas.rootCanvas == canvas && canvas.transform is RectTransform rect
                    && (rect.localScale != scale || rect.sizeDelta != size || rect.position != centre))
                {
                    rect.localScale = scale;
                    rect.sizeDelta = size;
                    rect.position = centre;
                }
            }
            CanvasUpdateRegistry.PerformUpdate();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set => m_IgnoreParentGroups = value;
        }

        /// <summary>
        /// Walks the enabled CanvasGroups from the given transform upwards, as Unity does, until a
        /// group ignores its parents. Stops early when the visitor returns false.
        /// </summary>
        internal static void ForEachGroup(Transform from, System.Func<CanvasGroup, bool> visit)
        {
            for (Transform t = from; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled)
                {
                    continue;
                }
                if (!visit(group) || group.ignoreParentGroups)
                {
                    return;
                }
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color color = Color.white;

        public Mesh mesh { get; private set; }

        public bool cull { get; set; }

        public Color GetColor()
        {
            return color;
        }

        public void SetColor(Color value)
        {
            color = value;
        }

        public float GetAlpha()
        {
            return color.a;
        }

        public void SetAlpha(float alpha)
        {
            color = new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>The product of the alphas of the CanvasGroups above this renderer.</summary>
        public float GetInheritedAlpha()
        {
            float alpha = 1f;
            CanvasGroup.ForEachGroup(transform, group =>
            {
                alpha *= group.alpha;
                return true;
            });
            return alpha;
        }

        public void SetMesh(Mesh value)
        {
            mesh = value;
        }
    }
}
