/*
 * Gives a control hover and press feedback by tweening a transform's uniform scale and a graphic's
 * alpha. Pointer handlers only set the hovering and active flags. Update folds them into state 0
 * (idle), 1 (hovered) or 2 (pressed) and, when the state changes, restarts an eased coroutine that
 * moves from the current values to that state's targets. Idle targets are the scale x and alpha
 * captured in Awake, and a Selectable on the same object, when present, gates all feedback.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Animations
{
    public sealed class ScalingAlphaTransition : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IPointerMoveHandler
    {
        [SerializeField]
        private Transform targetTransform;
        [SerializeField]
        private Graphic targetGraphic;

        [Header("Scale")]
        [SerializeField]
        private float hoveredScale = 1.03f;
        [SerializeField]
        private float activeScale = 1.07f;
        [SerializeField]
        private float hoveredAlpha = 0.2f;
        [SerializeField]
        private float activeAlpha = 0.5f;
        [SerializeField]
        private float transitionTime = 0.12f;
        [SerializeField]
        private AnimationCurve ease = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        private float baseScale;
        private float baseAlpha;
        private Coroutine job;
        private Selectable selectable;
        private bool hovering;
        private bool active;
        private int state;

        /// <summary>
        /// With no Selectable, the control always counts as interactable.
        /// </summary>
        private bool interactable => selectable == null || selectable.IsInteractable();

        private void Awake()
        {
            baseScale = targetTransform.localScale.x;
            baseAlpha = targetGraphic.color.a;
            selectable = GetComponent<Selectable>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (interactable)
            {
                hovering = true;
            }
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (interactable)
            {
                hovering = true;
            }
        }

        /// <summary>
        /// Exit and left-button release clear their flags even when the control is not
        /// interactable, so no flag stays set after it is disabled.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            hovering = false;
        }

        public void OnPointerDown(PointerEventData evt)
        {
            if (interactable && evt.button == PointerEventData.InputButton.Left)
            {
                active = true;
            }
        }

        public void OnPointerUp(PointerEventData evt)
        {
            if (evt.button == PointerEventData.InputButton.Left)
            {
                active = false;
            }
        }

        /// <summary>
        /// Snaps to idle values without a tween and resets the flags, so a re-enabled control does
        /// not show its old hover or press.
        /// </summary>
        private void OnEnable()
        {
            UpdateTransition(baseScale, baseAlpha);
            hovering = false;
            active = false;
            state = 0;
        }

        private void Update()
        {
            if (!interactable)
            {
                hovering = false;
                active = false;
            }

            // Pressing outranks hovering: active and hovering together give state 2.
            int newState = active ? 2 : hovering ? 1 : 0;
            if (state != newState)
            {
                state = newState;
                StartLerp(state);
            }
        }

        private void StartLerp(int state)
        {
            if (job != null)
            {
                StopCoroutine(job);
            }

            job = StartCoroutine(LerpCrt(state));
        }

        private IEnumerator LerpCrt(int state)
        {
            // Starting from the current scale and alpha makes an interrupted tween continue from
            // where it stopped.
            float startScale = targetTransform.localScale.x;
            float startAlpha = targetGraphic.color.a;
            float goalScale = state == 2 ? activeScale : state == 1 ? hoveredScale : baseScale;
            float goalAlpha = state == 2 ? activeAlpha : state == 1 ? hoveredAlpha : baseAlpha;

            yield return AnimationUtility.AnimateCrt(transitionTime, t =>
            {
                float eased = ease.Evaluate(t);
                // LerpUnclamped lets an ease curve that goes above 1 overshoot the goal; for
                // example, an eased value of 1.2 from scale 1 to 1.07 gives 1.084.
                UpdateTransition(Mathf.LerpUnclamped(startScale, goalScale, eased), Mathf.LerpUnclamped(startAlpha, goalAlpha, eased));
            });

            job = null;
        }

        private void UpdateTransition(float scale, float alpha)
        {
            targetTransform.localScale = Vector3.one * scale;
            SetAlpha(alpha);
        }

        private void SetAlpha(float alpha)
        {
            // Changes smaller than 0.005 are skipped; for example, setting 0.498 when alpha is 0.5
            // leaves the color untouched.
            Color color = targetGraphic.color;
            if (Mathf.Abs(color.a - alpha) < 0.005f)
            {
                return;
            }

            color.a = alpha;
            targetGraphic.color = color;
        }
    }
}
