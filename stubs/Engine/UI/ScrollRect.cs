// Stand-in for Unity's uGUI ScrollRect: content position, normalized position, wheel and drag scrolling (no inertia).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        private Vector2 m_Velocity;
        private Vector2 m_PointerStartPosition;
        private Vector2 m_ContentStartPosition;
        private bool m_Dragging;
        private Vector2 m_LastNormalized;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get => GetNormalizedPosition(0);
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalizedPosition(1);
            set => SetNormalizedPosition(value, 1);
        }

        private static float Axis(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        private static Vector2 WithAxis(Vector2 v, int axis, float value)
        {
            return axis == 0 ? new Vector2(value, v.y) : new Vector2(v.x, value);
        }

        private float Scale(int axis)
        {
            float s = axis == 0 ? m_Content.lossyScale.x : m_Content.lossyScale.y;
            return s == 0 ? 1f : s;
        }

        // Unity's formula, in screen (world) units: (view min - content min) / (content size - view size).
        private float GetNormalizedPosition(int axis)
        {
            if (m_Content == null)
            {
                return 0;
            }
            Rect view = StandInInput.WorldRect(viewRect.gameObject);
            Rect cont = StandInInput.WorldRect(m_Content.gameObject);
            float hidden = Axis(cont.size, axis) - Axis(view.size, axis);
            if (hidden <= 0)
            {
                return Axis(view.min, axis) > Axis(cont.min, axis) ? 1 : 0;
            }
            return (Axis(view.min, axis) - Axis(cont.min, axis)) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
            {
                return;
            }
            Rect view = StandInInput.WorldRect(viewRect.gameObject);
            Rect cont = StandInInput.WorldRect(m_Content.gameObject);
            float hidden = Axis(cont.size, axis) - Axis(view.size, axis);
            float wantedMin = Axis(view.min, axis) - value * hidden;
            float offset = (wantedMin - Axis(cont.min, axis)) / Scale(axis);
            Vector2 position = m_Content.anchoredPosition;
            float newPosition = Axis(position, axis) + offset;
            if (Mathf.Abs(Axis(position, axis) - newPosition) > 0.01f)
            {
                m_Content.anchoredPosition = WithAxis(position, axis, newPosition);
                m_Velocity = WithAxis(m_Velocity, axis, 0);
            }
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal)
            {
                position = new Vector2(m_Content.anchoredPosition.x, position.y);
            }
            if (!m_Vertical)
            {
                position = new Vector2(position.x, m_Content.anchoredPosition.y);
            }
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
            }
        }

        public virtual void StopMovement()
        {
            m_Velocity = Vector2.zero;
        }

        // How far the content must move (in anchored units) to stay inside the view when clamped.
        private Vector2 ClampOffset(Vector2 position)
        {
            // Elastic is clamped here at once, like Clamped. Unity lets Elastic content overshoot
            // while it is dragged or scrolled, then springs it back.
            if (m_MovementType == MovementType.Unrestricted)
            {
                return Vector2.zero;
            }
            Rect view = StandInInput.WorldRect(viewRect.gameObject);
            Rect cont = StandInInput.WorldRect(m_Content.gameObject);
            Vector2 moved = position - m_Content.anchoredPosition;
            Vector2 offset = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float shift = Axis(moved, axis) * Scale(axis);
                float min = Axis(cont.min, axis) + shift;
                float max = Axis(cont.max, axis) + shift;
                float result = 0;
                if (min > Axis(view.min, axis))
                {
                    result = Axis(view.min, axis) - min;
                }
                else if (max < Axis(view.max, axis))
                {
                    result = Axis(view.max, axis) - max;
                }
                // Content no larger than the view is pinned to the view's max edge whatever its
                // pivot, where Unity places it by the content's pivot.
                if (Axis(cont.size, axis) <= Axis(view.size, axis))
                {
                    result = Axis(view.max, axis) - max;
                }
                offset = WithAxis(offset, axis, result / Scale(axis));
            }
            return offset;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null)
            {
                return;
            }
            Vector2 delta = data.scrollDelta;
            delta = new Vector2(delta.x, -delta.y);
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta = new Vector2(0, delta.x);
                }
                delta = new Vector2(0, delta.y);
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta = new Vector2(delta.y, 0);
                }
                delta = new Vector2(delta.x, 0);
            }
            Vector2 position = m_Content.anchoredPosition + delta * m_ScrollSensitivity;
            position += ClampOffset(position);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
            {
                return;
            }
            m_PointerStartPosition = eventData.position;
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
            {
                return;
            }
            Vector2 pointerDelta = eventData.position - m_PointerStartPosition;
            Vector2 position = m_ContentStartPosition + new Vector2(pointerDelta.x / Scale(0), pointerDelta.y / Scale(1));
            position += ClampOffset(position);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            m_Dragging = false;
        }

        /// <summary>Raises onValueChanged once a frame when the content moved, as Unity does.</summary>
        protected virtual void LateUpdate()
        {
            if (m_Content == null)
            {
                return;
            }
            Vector2 normalized = normalizedPosition;
            if (normalized != m_LastNormalized)
            {
                m_LastNormalized = normalized;
                m_OnValueChanged.Invoke(normalized);
            }
        }
    }
}
