// Stand-in for Unity's uGUI event system: UIBehaviour, EventSystem, pointer events and their delivery.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        public bool IsDestroyed()
        {
            return this == null;
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        protected virtual void OnBeforeTransformParentChanged()
        {
        }

        protected virtual void OnTransformParentChanged()
        {
        }

        protected virtual void OnDidApplyAnimationProperties()
        {
        }

        protected virtual void OnCanvasGroupChanged()
        {
        }

        protected virtual void OnCanvasHierarchyChanged()
        {
        }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerMoveHandler : IEventSystemHandler
    {
        void OnPointerMove(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        protected EventSystem eventSystem { get; }

        public bool used { get; private set; }

        public void Use()
        {
            used = true;
        }

        public GameObject selectedObject
        {
            get => eventSystem?.currentSelectedGameObject;
            set => eventSystem?.SetSelectedGameObject(value);
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public int clickCount { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int index;
        public int depth;
        public Vector2 screenPosition;

        public bool isValid => gameObject != null;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        private GameObject selected;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                // An EventSystem that isn't in the list yet is added and made current here; Unity
                // logs an error and leaves current unchanged.
                systems.Remove(value);
                if (value != null)
                {
                    systems.Insert(0, value);
                }
            }
        }

        public GameObject currentSelectedGameObject => selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        /// <summary>
        /// Only stores the object; Unity also sends OnDeselect to the old selection and OnSelect to
        /// the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject value)
        {
            selected = value;
        }

        /// <summary>
        /// Every enabled raycast-target Graphic whose screen rectangle holds the point and whose
        /// CanvasGroups let raycasts through (screen-space overlay: world space is screen space).
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (Graphic graphic in Graphic.ActiveGraphics)
            {
                if (!graphic.raycastTarget || !graphic.IsActive() || graphic.canvasRenderer.cull)
                {
                    continue;
                }
                if (!StandInInput.WorldRect(graphic.gameObject).Contains(eventData.position))
                {
                    continue;
                }
                bool blocked = false;
                CanvasGroup.ForEachGroup(graphic.transform, group =>
                {
                    blocked = !group.blocksRaycasts;
                    return !blocked;
                });
                if (!blocked)
                {
                    // Hits keep the order of Graphic.ActiveGraphics and depth stays 0; Unity sorts
                    // them so the topmost Graphic comes first.
                    raycastResults.Add(new RaycastResult
                    {
                        gameObject = graphic.gameObject,
                        index = raycastResults.Count,
                        screenPosition = eventData.position
                    });
                }
            }
        }
    }

    /// <summary>Delivers an event to the handler components of a GameObject, as Unity's ExecuteEvents.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        private static List<T> Handlers<T>(GameObject target) where T : class, IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            if (target == null || !target.activeInHierarchy)
            {
                return handlers;
            }
            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }
            return handlers;
        }

        public static bool CanHandleEvent<T>(GameObject target) where T : class, IEventSystemHandler
        {
            return Handlers<T>(target).Count > 0;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : class, IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T handler in handlers)
            {
                // A handler that throws stops the rest and the exception reaches the caller; Unity
                // logs the exception and goes on with the next handler.
                functor(handler, eventData);
            }
            return handlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (CanHandleEvent<T>(t.gameObject))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor)
            where T : class, IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null)
            {
                Execute(handler, eventData, functor);
            }
            return handler;
        }
    }

    /// <summary>
    /// Stand-in for the user's mouse: the start calls these to hover, click, drag and scroll on a
    /// GameObject, and the events reach the handlers as Unity's input module sends them.
    /// </summary>
    public static class StandInInput
    {
        private static GameObject hovered;

        /// <summary>The screen rectangle of a GameObject's RectTransform (empty without one).</summary>
        public static Rect WorldRect(GameObject go)
        {
            RectTransform rt = go != null ? go.transform as RectTransform : null;
            if (rt == null)
            {
                return new Rect(0, 0, 0, 0);
            }
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float xMin = Mathf.Min(corners[0].x, corners[2].x);
            float yMin = Mathf.Min(corners[0].y, corners[2].y);
            return new Rect(xMin, yMin, Mathf.Abs(corners[2].x - corners[0].x), Mathf.Abs(corners[2].y - corners[0].y));
        }

        private static PointerEventData NewEvent(Vector2 position, PointerEventData.InputButton button)
        {
            return new PointerEventData(EventSystem.current) { position = position, button = button };
        }

        /// <summary>Moves the pointer onto (or off) a GameObject: exit and enter events as Unity sends them.</summary>
        public static void Hover(GameObject go, bool inside)
        {
            Vector2 position = WorldRect(go).center;
            Input.SetMousePosition(inside ? position : new Vector2(-1, -1));
            MoveTo(inside ? go : null, NewEvent(position, PointerEventData.InputButton.Left));
        }

        private static void MoveTo(GameObject target, PointerEventData data)
        {
            if (hovered == null)
            {
                hovered = null;
            }
            if (hovered != target)
            {
                Transform common = CommonRoot(hovered, target);
                for (Transform t = hovered != null ? hovered.transform : null; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, data, (h, e) => h.OnPointerExit((PointerEventData)e));
                }
                hovered = target;
                for (Transform t = target != null ? target.transform : null; t != null && t != common; t = t.parent)
                {
                    data.pointerEnter = target;
                    ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, data, (h, e) => h.OnPointerEnter((PointerEventData)e));
                }
            }
            data.pointerEnter = target;
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerMoveHandler>(t.gameObject, data, (h, e) => h.OnPointerMove((PointerEventData)e));
            }
        }

        private static Transform CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null)
            {
                return null;
            }
            for (Transform ta = a.transform; ta != null; ta = ta.parent)
            {
                for (Transform tb = b.transform; tb != null; tb = tb.parent)
                {
                    if (ta == tb)
                    {
                        return ta;
                    }
                }
            }
            return null;
        }

        private static void Press(GameObject go, PointerEventData data)
        {
            MoveTo(go, data);
            data.pressPosition = data.position;
            data.eligibleForClick = true;
            // Always one click; Unity counts repeated clicks made within a short time.
            data.clickCount = 1;
            data.rawPointerPress = go;

            EventSystem system = EventSystem.current;
            // The selection stays when it is the pressed object or above it; Unity keeps it only
            // when it is the nearest select handler above the pressed object.
            if (system != null && system.currentSelectedGameObject != null && !IsInHierarchy(system.currentSelectedGameObject, go))
            {
                system.SetSelectedGameObject(null);
            }

            GameObject pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(go, data, (h, e) => h.OnPointerDown((PointerEventData)e));
            data.pointerPress = pressed != null ? pressed : ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
        }

        private static bool IsInHierarchy(GameObject ancestor, GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (t.gameObject == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Release(GameObject go, PointerEventData data)
        {
            if (data.pointerPress != null)
            {
                ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp((PointerEventData)e));
            }
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
            {
                ExecuteEvents.Execute<IPointerClickHandler>(clickHandler, data, (h, e) => h.OnPointerClick((PointerEventData)e));
            }
            // No drop event is sent before end drag, unlike Unity, which sends one to the object
            // under the pointer.
            if (data.pointerDrag != null && data.dragging)
            {
                ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, data, (h, e) => h.OnEndDrag((PointerEventData)e));
            }
            data.dragging = false;
            data.pointerDrag = null;
            data.pointerPress = null;
            data.rawPointerPress = null;
        }

        /// <summary>Pointer enter, down, up and click on the GameObject, at the centre of its rectangle.</summary>
        public static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerEventData data = NewEvent(WorldRect(go).center, button);
            Press(go, data);
            Release(go, data);
        }

        /// <summary>Presses on the GameObject at `from`, drags in steps to `to` and releases there.</summary>
        public static void Drag(GameObject go, Vector2 from, Vector2 to)
        {
            const int steps = 5;
            PointerEventData data = NewEvent(from, PointerEventData.InputButton.Left);
            Press(go, data);
            // Dragging begins at once, with no drag threshold and no initialize-potential-drag
            // event, unlike Unity's input module.
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            if (data.pointerDrag != null)
            {
                ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, data, (h, e) => h.OnBeginDrag((PointerEventData)e));
                data.dragging = true;
                if (data.pointerPress != data.pointerDrag)
                {
                    if (data.pointerPress != null)
                    {
                        ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp((PointerEventData)e));
                    }
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
                for (int i = 1; i <= steps; i++)
                {
                    Vector2 next = Vector2.Lerp(from, to, (float)i / steps);
                    data.delta = next - data.position;
                    data.position = next;
                    ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, data, (h, e) => h.OnDrag((PointerEventData)e));
                }
            }
            else
            {
                data.delta = to - from;
                data.position = to;
            }
            Release(go, data);
        }

        /// <summary>A mouse-wheel scroll over the GameObject (positive y scrolls up, as a wheel does).</summary>
        public static void Scroll(GameObject go, Vector2 scrollDelta)
        {
            PointerEventData data = NewEvent(WorldRect(go).center, PointerEventData.InputButton.Left);
            data.scrollDelta = scrollDelta;
            MoveTo(go, data);
            ExecuteEvents.ExecuteHierarchy<IScrollHandler>(go, data, (h, e) => h.OnScroll((PointerEventData)e));
        }
    }
}
