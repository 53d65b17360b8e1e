/*
 * Sweeps a band vertically across its parent. PlayAnimation shows the object and runs a coroutine
 * that moves both anchors' y along the curve while the pivot y moves the opposite way. With the
 * curve going from 0 to 1, the band starts just below the parent's bottom edge and ends just above
 * its top. The object hides itself once no sweep is running.
 */
using System.Collections;
using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
    [RequireComponent(typeof(RectTransform))]
    public class ShimmerAnimation : MonoBehaviour
    {
        [SerializeField]
        private AnimationCurve curve;
        [SerializeField]
        private float shimmerDuration = 0.5f;

        private Coroutine animationCrt;

        /// <summary>
        /// Stopping first deactivates the object, so a replay restarts the sweep from the
        /// beginning.
        /// </summary>
        public void PlayAnimation()
        {
            StopAnimation();
            gameObject.SetActive(true);
            animationCrt = StartCoroutine(AnimateShimmerCrt());
        }

        private void StopAnimation()
        {
            if (animationCrt != null)
            {
                StopCoroutine(animationCrt);
                animationCrt = null;
            }

            // From OnDisable the object is already being deactivated, and the engine rejects a
            // nested SetActive.
            if (gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
            }
        }

        private IEnumerator AnimateShimmerCrt()
        {
            yield return AnimationUtility.AnimateCrt(shimmerDuration, t =>
            {
                t = curve.Evaluate(t);
                RectTransform rectTransform = transform as RectTransform;
                rectTransform.anchorMin = new Vector2(0f, t);
                rectTransform.anchorMax = new Vector2(1f, t);
                rectTransform.pivot = new Vector2(0.5f, 1f - t);
            });

            animationCrt = null;
        }

        /// <summary>
        /// Deactivates on the first frame after the sweep coroutine clears its handle.
        /// </summary>
        private void Update()
        {
            if (animationCrt == null)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnDisable()
        {
            StopAnimation();
        }
    }
}
