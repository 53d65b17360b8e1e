// Stand-in for Unity's uGUI layout: layout elements and groups, LayoutUtility, LayoutRebuilder, the canvas update registry and CanvasScaler.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController
    {
    }

    /// <summary>Queues of elements waiting for their layout or graphic rebuild, run once a frame.</summary>
    public class CanvasUpdateRegistry
    {
        private static readonly List<ICanvasElement> layoutQueue = new List<ICanvasElement>();
        private static readonly List<ICanvasElement> graphicQueue = new List<ICanvasElement>();
        private static bool performingLayout;
        private static bool performingGraphics;
        private static bool scheduled;

        public static bool IsRebuildingLayout()
        {
            return performingLayout;
        }

        public static bool IsRebuildingGraphics()
        {
            return performingGraphics;
        }

        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            TryRegisterCanvasElementForLayoutRebuild(element);
        }

        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            // A register during the layout pass is refused silently in this stub; Unity also logs
            // an error.
            if (element == null || performingLayout || layoutQueue.Contains(element))
            {
                return false;
            }
            layoutQueue.Add(element);
            Schedule();
            return true;
        }

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element != null && !performingGraphics && !graphicQueue.Contains(element))
            {
                graphicQueue.Add(element);
                Schedule();
            }
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            if (!performingLayout)
            {
                layoutQueue.Remove(element);
            }
            if (!performingGraphics)
            {
                graphicQueue.Remove(element);
            }
        }

        private static int Depth(ICanvasElement element)
        {
            int depth = 0;
            for (Transform t = element.transform; t != null; t = t.parent)
            {
                depth++;
            }
            return depth;
        }

        // Runs the queues in the next frame (after Update) unless Canvas.StandInRenderCanvases runs
        // them first; while elements keep coming, a pass is booked for every frame.
        private static void Schedule()
        {
            if (!scheduled)
            {
                scheduled = true;
                StandInPlayer.WaitForFrame(() => true, PerformUpdate);
            }
        }

        internal static void PerformUpdate()
        {
            scheduled = false;
            layoutQueue.RemoveAll(e => e == null || e.IsDestroyed());
            ICanvasElement[] layout = layoutQueue.ToArray();
            Array.Sort(layout, (a, b) => Depth(a).CompareTo(Depth(b)));
            performingLayout = true;
            try
            {
                for (int update = (int)CanvasUpdate.Prelayout; update <= (int)CanvasUpdate.PostLayout; update++)
                {
                    foreach (ICanvasElement element in layout)
                    {
                        RunSafely(() => element.Rebuild((CanvasUpdate)update));
                    }
                }
                foreach (ICanvasElement element in layout)
                {
                    RunSafely(element.LayoutComplete);
                }
            }
            finally
            {
                layoutQueue.Clear();
                performingLayout = false;
            }

            graphicQueue.RemoveAll(e => e == null || e.IsDestroyed());
            ICanvasElement[] graphics = graphicQueue.ToArray();
            performingGraphics = true;
            try
            {
                for (int update = (int)CanvasUpdate.PreRender; update < (int)CanvasUpdate.MaxUpdateValue; update++)
                {
                    foreach (ICanvasElement element in graphics)
                    {
                        RunSafely(() => element.Rebuild((CanvasUpdate)update));
                    }
                }
                foreach (ICanvasElement element in graphics)
                {
                    RunSafely(element.GraphicUpdateComplete);
                }
            }
            finally
            {
                graphicQueue.Clear();
                performingGraphics = false;
            }
            if (layout.Length + graphics.Length > 0)
            {
                Schedule();
            }
        }

        private static void RunSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1;
        [SerializeField] private float m_MinHeight = -1;
        [SerializeField] private float m_PreferredWidth = -1;
        [SerializeField] private float m_PreferredHeight = -1;
        [SerializeField] private float m_FlexibleWidth = -1;
        [SerializeField] private float m_FlexibleHeight = -1;
        [SerializeField] private int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => Set(ref m_IgnoreLayout, value); }
        public virtual float minWidth { get => m_MinWidth; set => Set(ref m_MinWidth, value); }
        public virtual float minHeight { get => m_MinHeight; set => Set(ref m_MinHeight, value); }
        public virtual float preferredWidth { get => m_PreferredWidth; set => Set(ref m_PreferredWidth, value); }
        public virtual float preferredHeight { get => m_PreferredHeight; set => Set(ref m_PreferredHeight, value); }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => Set(ref m_FlexibleWidth, value); }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => Set(ref m_FlexibleHeight, value); }
        public virtual int layoutPriority { get => m_LayoutPriority; set => Set(ref m_LayoutPriority, value); }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        private void Set<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                SetDirty();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        protected void SetDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            }
        }
    }

    /// <summary>
    /// Sizes and stacks its active children along one axis (vertical or horizontal). Its own layout
    /// values are worked out from the children when read.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        public RectOffset padding
        {
            get => m_Padding;
            set
            {
                m_Padding = value;
                SetDirty();
            }
        }

        public RectTransform rectTransform => transform as RectTransform;

        protected List<RectTransform> rectChildren
        {
            get
            {
                List<RectTransform> children = new List<RectTransform>();
                foreach (Transform child in transform)
                {
                    RectTransform rt = child as RectTransform;
                    if (rt == null || !rt.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    ILayoutIgnorer ignorer = rt.GetComponent<ILayoutIgnorer>();
                    if (ignorer != null && ignorer.ignoreLayout)
                    {
                        continue;
                    }
                    children.Add(rt);
                }
                return children;
            }
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => GetTotal(0, 0);
        public virtual float preferredWidth => GetTotal(0, 1);
        public virtual float flexibleWidth => GetTotal(0, 2);
        public virtual float minHeight => GetTotal(1, 0);
        public virtual float preferredHeight => GetTotal(1, 1);
        public virtual float flexibleHeight => GetTotal(1, 2);
        public virtual int layoutPriority => 0;

        /// <summary>kind: 0 min, 1 preferred, 2 flexible.</summary>
        protected abstract float GetTotal(int axis, int kind);

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            SetDirty();
        }

        protected virtual void OnTransformChildrenChanged()
        {
            SetDirty();
        }

        protected void SetDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            }
        }

        /// <summary>Puts a child at `pos` from the parent's left (axis 0) or top (axis 1) edge with the given size.</summary>
        protected void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            if (axis == 0)
            {
                child.anchorMin = new Vector2(0, child.anchorMin.y);
                child.anchorMax = new Vector2(0, child.anchorMax.y);
                child.sizeDelta = new Vector2(size, child.sizeDelta.y);
                child.anchoredPosition = new Vector2(pos + size * child.pivot.x, child.anchoredPosition.y);
            }
            else
            {
                child.anchorMin = new Vector2(child.anchorMin.x, 1);
                child.anchorMax = new Vector2(child.anchorMax.x, 1);
                child.sizeDelta = new Vector2(child.sizeDelta.x, size);
                child.anchoredPosition = new Vector2(child.anchoredPosition.x, -pos - size * (1f - child.pivot.y));
            }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set { m_ChildForceExpandWidth = value; SetDirty(); } }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set { m_ChildForceExpandHeight = value; SetDirty(); } }
        public bool childControlWidth { get => m_ChildControlWidth; set { m_ChildControlWidth = value; SetDirty(); } }
        public bool childControlHeight { get => m_ChildControlHeight; set { m_ChildControlHeight = value; SetDirty(); } }

        protected abstract int MainAxis { get; }

        private bool Controls(int axis) => axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;

        private bool Expands(int axis) => axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;

        private float ChildSize(RectTransform child, int axis, int kind)
        {
            if (!Controls(axis))
            {
                float size = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
                return kind == 2 ? 0 : size;
            }
            float value = kind == 0 ? LayoutUtility.GetMinSize(child, axis)
                : kind == 1 ? LayoutUtility.GetPreferredSize(child, axis)
                : LayoutUtility.GetFlexibleSize(child, axis);
            if (kind == 2 && Expands(axis))
            {
                value = Mathf.Max(value, 1);
            }
            return value;
        }

        protected override float GetTotal(int axis, int kind)
        {
            List<RectTransform> children = rectChildren;
            float total = 0;
            foreach (RectTransform child in children)
            {
                float size = ChildSize(child, axis, kind);
                total = axis == MainAxis ? total + size : Mathf.Max(total, size);
            }
            if (kind == 2)
            {
                return total;
            }
            if (axis == MainAxis && children.Count > 1)
            {
                total += m_Spacing * (children.Count - 1);
            }
            return total + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
        }

        public override void SetLayoutHorizontal()
        {
            SetChildrenAlongAxis(0);
        }

        public override void SetLayoutVertical()
        {
            SetChildrenAlongAxis(1);
        }

        private void SetChildrenAlongAxis(int axis)
        {
            float available = (axis == 0 ? rectTransform.rect.width : rectTransform.rect.height)
                - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float start = axis == 0 ? m_Padding.left : m_Padding.top;
            List<RectTransform> children = rectChildren;
            if (axis != MainAxis)
            {
                foreach (RectTransform child in children)
                {
                    // With control on, this stub gives the full space when expanding, or else the
                    // smaller of space and preferred size, even below the min size; Unity clamps
                    // the space between min and preferred, or fills it when the flexible size is
                    // above zero.
                    float size = Controls(axis)
                        ? (Expands(axis) ? available : Mathf.Min(available, ChildSize(child, axis, 1)))
                        : ChildSize(child, axis, 1);
                    SetChildAlongAxis(child, axis, start, size);
                }
                return;
            }
            float preferredTotal = GetTotal(axis, 1) - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float flexibleTotal = GetTotal(axis, 2);
            // When the space is below the preferred total, children keep their preferred sizes and
            // overflow here; Unity shrinks them toward their min sizes instead.
            float extra = Mathf.Max(0, available - preferredTotal);
            float pos = start;
            foreach (RectTransform child in children)
            {
                float size = ChildSize(child, axis, 1);
                if (flexibleTotal > 0)
                {
                    size += extra * ChildSize(child, axis, 2) / flexibleTotal;
                }
                SetChildAlongAxis(child, axis, pos, size);
                pos += size + m_Spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 1;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 0;
    }

    /// <summary>Layout values of a RectTransform, combined from its ILayoutElement components by priority.</summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        }

        public static float GetPreferredSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        }

        public static float GetFlexibleSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        }

        public static float GetMinWidth(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.minWidth, 0);
        }

        public static float GetMinHeight(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.minHeight, 0);
        }

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }

        public static float GetFlexibleWidth(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.flexibleWidth, 0);
        }

        public static float GetFlexibleHeight(RectTransform rect)
        {
            return GetLayoutProperty(rect, e => e.flexibleHeight, 0);
        }

        /// <summary>
        /// The largest non-negative value among the enabled layout elements of the highest priority
        /// that gives one, or the default.
        /// </summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null)
            {
                return 0;
            }
            float result = defaultValue;
            int bestPriority = int.MinValue;
            foreach (Component component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement element) || (component is Behaviour b && !b.isActiveAndEnabled))
                {
                    continue;
                }
                float value = property(element);
                if (value < 0)
                {
                    continue;
                }
                if (element.layoutPriority > bestPriority)
                {
                    result = value;
                    bestPriority = element.layoutPriority;
                }
                else if (element.layoutPriority == bestPriority && value > result)
                {
                    result = value;
                }
            }
            return result;
        }
    }

    /// <summary>Runs layout on a subtree: inputs bottom-up, then the groups set their children, per axis.</summary>
    public class LayoutRebuilder : ICanvasElement
    {
        private readonly RectTransform root;

        private LayoutRebuilder(RectTransform root)
        {
            this.root = root;
        }

        public Transform transform => root;

        public bool IsDestroyed()
        {
            return root == null;
        }

        public void Rebuild(CanvasUpdate executing)
        {
            if (executing == CanvasUpdate.Layout && root != null)
            {
                ForceRebuildLayoutImmediate(root);
            }
        }

        public void LayoutComplete()
        {
        }

        public void GraphicUpdateComplete()
        {
        }

        public override bool Equals(object obj)
        {
            return obj is LayoutRebuilder other && other.root == root;
        }

        public override int GetHashCode()
        {
            return root != null ? root.GetHashCode() : 0;
        }

        /// <summary>Queues the outermost layout group above the rect (or the rect) for the next layout pass.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }
            RectTransform layoutRoot = rect;
            for (Transform t = rect.parent; t != null; t = t.parent)
            {
                RectTransform parent = t as RectTransform;
                if (parent == null || parent.GetComponent<ILayoutGroup>() == null)
                {
                    break;
                }
                layoutRoot = parent;
            }
            // Any ILayoutGroup component lifts the root here, enabled or not, and a rect without a
            // layout controller is still queued; Unity checks both.
            CanvasUpdateRegistry.TryRegisterCanvasElementForLayoutRebuild(new LayoutRebuilder(layoutRoot));
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            List<Component> components = new List<Component>();
            Collect(layoutRoot, components);
            for (int i = components.Count - 1; i >= 0; i--)
            {
                (components[i] as ILayoutElement)?.CalculateLayoutInputHorizontal();
            }
            foreach (Component component in components)
            {
                (component as ILayoutController)?.SetLayoutHorizontal();
            }
            for (int i = components.Count - 1; i >= 0; i--)
            {
                (components[i] as ILayoutElement)?.CalculateLayoutInputVertical();
            }
            foreach (Component component in components)
            {
                (component as ILayoutController)?.SetLayoutVertical();
            }
        }

        private static void Collect(Transform t, List<Component> components)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in t.GetComponents<Component>())
            {
                if (component is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }
                if (component is ILayoutElement || component is ILayoutController)
                {
                    components.Add(component);
                }
            }
            foreach (Transform child in t)
            {
                Collect(child, components);
            }
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Apply();
            }
        }

        public float referencePixelsPerUnit
        {
            get => m_ReferencePixelsPerUnit;
            set
            {
                m_ReferencePixelsPerUnit = value;
                Apply();
            }
        }

        /// <summary>
        /// This stub has no OnDisable, so the canvas keeps the last scale after disabling; Unity
        /// resets it to 1 and the reference pixels per unit to 100.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        private void Apply()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && isActiveAndEnabled)
            {
                canvas.scaleFactor = m_ScaleFactor;
                canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
            }
        }
    }
}
