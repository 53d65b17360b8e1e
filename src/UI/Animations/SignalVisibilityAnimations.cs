/*
 * Shows and hides a badge by tweening animationT linearly toward targetT (1 for shown, 0 for
 * hidden) and mapping it through three curves to scale, opacity and a slide in from outside its
 * parent. The badge takes input only at full visibility and deactivates itself when a hide
 * completes. AnimateShow, AnimateHide and ShowInstantly are the entry points, and disabling the
 * object mid-tween snaps it to its target.
 */
using System.Collections;
using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
    public class SignalVisibilityAnimations : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private RectTransform signalTransform;
        [SerializeField]
        private CanvasGroup opacityGroup;

        [Header("Animation")]
        [SerializeField]
        private float animationDuration = 1f;
        [SerializeField]
        private AnimationCurve scaleCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField]
        private AnimationCurve opacityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField]
        private AnimationCurve positionCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        private Coroutine animCrt;
        private float animationT;
        private float targetT;

        public bool IsAnimating => animCrt != null;

        public void AnimateShow()
        {
            targetT = 1f;
            gameObject.SetActive(true);
            BeginAnimation();
        }

        public void ShowInstantly()
        {
            targetT = 1f;
            animationT = 1f;
            gameObject.SetActive(true);
            CancelAnimation();
            UpdateAnimation();
        }

        /// <summary>
        /// When the badge is inactive, this only records the target, since BeginAnimation needs the
        /// component to be active and enabled.
        /// </summary>
        public void AnimateHide()
        {
            targetT = 0f;
            BeginAnimation();
        }

        private void BeginAnimation()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            CancelAnimation();

            // If animationT is already at the target, no tween starts and the values are just
            // reapplied.
            if (animationT != targetT)
            {
                animCrt = StartCoroutine(AnimCrt(targetT));
                return;
            }

            UpdateAnimation();
        }

        private void CancelAnimation()
        {
            if (animCrt != null)
            {
                StopCoroutine(animCrt);
                animCrt = null;
            }
        }

        private IEnumerator AnimCrt(float targetT)
        {
            float startT = animationT;

            yield return AnimationUtility.AnimateCrt(animationDuration, t =>
            {
                // Lerping from the value at the start lets a reversed tween continue from where
                // the previous one stopped.
                animationT = Mathf.Lerp(startT, targetT, t);
                UpdateAnimation();
            });

            animCrt = null;
        }

        private void UpdateAnimation()
        {
            float scale = scaleCurve.Evaluate(animationT);
            float opacity = opacityCurve.Evaluate(animationT);
            float position = positionCurve.Evaluate(animationT);

            signalTransform.localScale = Vector3.one * scale;
            opacityGroup.alpha = opacity;
            opacityGroup.interactable = animationT >= 1f;
            opacityGroup.blocksRaycasts = animationT >= 1f;

            // The slide direction comes from the pivot. For example, pivot (1, 0) gives direction
            // (1, -1), so position 0 puts the anchors at (1, -1) to (2, 0), fully outside the
            // parent's bottom-right corner, and position 1 fills the parent with anchors (0, 0) to
            // (1, 1).
            Vector2 direction = (signalTransform.pivot - Vector2.one * 0.5f) * 2f;
            signalTransform.anchorMin = direction * (1f - position);
            signalTransform.anchorMax = signalTransform.anchorMin + Vector2.one;

            // The badge is hidden only when a hide has finished, not when animationT is 0 at the
            // start of a show, nor from OnDisable while it is already being deactivated.
            if (animationT == 0f && targetT == 0f && gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnDisable()
        {
            // Clears the handle and jumps to the final state, so a badge disabled mid-tween is
            // left fully shown or fully hidden.
            animCrt = null;
            animationT = targetT;
            UpdateAnimation();
        }
    }
}
