/*
 * Slides a scroll-to-top button in once the scroll view has been scrolled past a multiple of the
 * viewport height for displayDelay seconds, and slides it out as soon as that stops being true.
 * Update tracks the criterion and, on each change of the displaying flag, starts AnimationCrt in
 * place of any running animation. The animation moves the button sideways through its anchors in
 * EvaluateAnimation. ScrollToTop sends the scroll rect to the top.
 */
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Utility;
using System.Collections;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    public class ScrollToTopButton : MonoBehaviour
    {
        [Header("References")]

        [SerializeField]
        private SmoothScrollRect scrollRect;

        [SerializeField]
        private RectTransform animationTransform;

        [Header("Config")]

        [Tooltip("Factor of the viewport height that the user must have scrolled for display criteria to be met")]
        [SerializeField]
        private float shouldDisplayViewportMultiplier = 1f;

        [Tooltip("Seconds that the display criteria should be met before animating the button in")]
        [SerializeField]
        private float displayDelay = 1f;

        [Tooltip("Duration (seconds) of button transitions")]
        [SerializeField]
        private float displayAnimationDuration = .25f;

        [Tooltip("Easing curve for button transitions")]
        [SerializeField]
        private AnimationCurve displayAnimationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Kept so a new transition can stop the one still running.
        /// </summary>
        private Coroutine animationCrt;
        /// <summary>
        /// Rewritten on every frame the criterion fails, so the delay measures how long the
        /// criterion has held without a break.
        /// </summary>
        private double lastShouldNotDisplayTime;
        private bool displaying;
        /// <summary>
        /// Animation position, with 0 hidden and 1 shown; kept so a reversed transition starts from
        /// wherever the previous one stopped.
        /// </summary>
        private float currentT;

        public void ScrollToTop()
        {
            // In ScrollRect's normalized coordinates, y = 1 is the top.
            scrollRect.SmoothScrollTo(new Vector2(0f, 1f));
        }

        private void OnEnable()
        {
            displaying = ShouldDisplay();
            // On enable the button snaps to the right position with no delay or animation.
            EvaluateAnimation(displaying ? 1 : 0);
        }

        private void Update()
        {
            bool shouldDisplay = ShouldDisplay();
            if (!shouldDisplay)
            {
                lastShouldNotDisplayTime = Time.unscaledTimeAsDouble;
            }

            // Hiding happens at once, but showing needs the delay. Example: with displayDelay 1,
            // if the criterion becomes true at 10.0 s, the button starts sliding in on the first
            // frame at or after about 11.0 s.
            if ((!shouldDisplay && displaying) ||
                (shouldDisplay && !displaying && Time.unscaledTimeAsDouble - lastShouldNotDisplayTime >= displayDelay))
            {
                displaying = shouldDisplay;

                if (animationCrt != null)
                {
                    StopCoroutine(animationCrt);
                }

                animationCrt = StartCoroutine(AnimationCrt());
            }
        }

        private IEnumerator AnimationCrt()
        {
            // Example: hiding from currentT 0.6 lerps 0.6 to 0 over the full duration.
            float startT = currentT;
            float endT = displaying ? 1 : 0;
            yield return AnimationUtility.AnimateCrt(displayAnimationDuration, t =>
            {
                EvaluateAnimation(Mathf.Lerp(startT, endT, t));
            });
        }

        private void EvaluateAnimation(float t)
        {
            currentT = t;
            float offset = displayAnimationCurve.Evaluate(t);
            // Offset 0 puts the anchors at x 1 to 2, entirely right of the parent; offset 1 gives
            // 0 to 1, the parent's full width.
            animationTransform.anchorMin = new Vector2(1f - offset, animationTransform.anchorMin.y);
            animationTransform.anchorMax = new Vector2(2f - offset, animationTransform.anchorMax.y);
        }

        private bool ShouldDisplay()
        {
            float scrollY = scrollRect.content.anchoredPosition.y;
            float viewportHeight = scrollRect.viewport.rect.height;
            // Example: with a 600-tall viewport and a multiplier of 1, the criterion holds once
            // the content's anchored y exceeds 600.
            return scrollY > viewportHeight * shouldDisplayViewportMultiplier;
        }
    }
}
