// Stand-in for Unity's uGUI controls: Selectable, ColorBlock and Button.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;
        [SerializeField] private Color m_PressedColor;
        [SerializeField] private Color m_SelectedColor;
        [SerializeField] private Color m_DisabledColor;
        [SerializeField] private float m_ColorMultiplier;
        [SerializeField] private float m_FadeDuration;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color selectedColor { get => m_SelectedColor; set => m_SelectedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
        public float fadeDuration { get => m_FadeDuration; set => m_FadeDuration = value; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = new Color(1f, 1f, 1f, 1f),
            m_HighlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            m_PressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            m_SelectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            m_DisabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            m_ColorMultiplier = 1f,
            m_FadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        private bool isPointerInside;
        private bool isPointerDown;

        public Transition transition
        {
            get => m_Transition;
            // Changing the transition does not repaint the graphic in this stub, unlike Unity,
            // which updates the shown state at once.
            set => m_Transition = value;
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set
            {
                m_Colors = value;
                DoStateTransition();
            }
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set
            {
                m_TargetGraphic = value;
                DoStateTransition();
            }
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                DoStateTransition();
            }
        }

        /// <summary>Interactable and not blocked by a non-interactable CanvasGroup above it.</summary>
        public virtual bool IsInteractable()
        {
            bool groupsAllow = true;
            CanvasGroup.ForEachGroup(transform, group =>
            {
                groupsAllow = group.interactable;
                return groupsAllow;
            });
            return m_Interactable && groupsAllow;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            DoStateTransition();
        }

        protected override void OnDisable()
        {
            isPointerInside = false;
            isPointerDown = false;
            base.OnDisable();
        }

        /// <summary>Tints the target graphic's renderer with the colour of the current state.</summary>
        protected void DoStateTransition()
        {
            // Only ColorTint is drawn in this stub; Unity's Selectable also applies SpriteSwap and
            // Animation transitions.
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null)
            {
                return;
            }
            Color tint = !IsInteractable() ? m_Colors.disabledColor
                : isPointerDown ? m_Colors.pressedColor
                : isPointerInside ? m_Colors.highlightedColor
                : m_Colors.normalColor;
            // The tint is set at once, ignoring fadeDuration, and selectedColor is never used;
            // Unity cross-fades the graphic over fadeDuration and has a selected state.
            m_TargetGraphic.canvasRenderer.SetColor(tint * m_Colors.colorMultiplier);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            isPointerDown = true;
            DoStateTransition();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            isPointerDown = false;
            DoStateTransition();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            DoStateTransition();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            DoStateTransition();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            m_OnClick.Invoke();
        }
    }
}
