/*
 * Drives a progress bar with two visuals. In the first, the fill image eases toward the last
 * SetFillAmount value through two chained exponential smoothings. In the second, a shimmer band
 * swings back and forth across the bar while SetShimmer(true) is in effect. Update advances both
 * each frame, and useShimmerTime serves as both the on/off flag and the shimmer's start time.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    public class SmoothProgressBar : MonoBehaviour
    {
        [Tooltip("Lerp factors for the determinate smoothing transition. Higher is faster")]
        [SerializeField]
        private Vector2 fillLerp = new Vector2(24f, 18f);

        [Header("Determinate Mode")]

        [Tooltip("Image to set the fillAmount on")]
        [SerializeField]
        private Image fillImage;

        [Tooltip("Time (seconds) for a full shimmer back-and-forth animation")]
        [SerializeField]
        private float shimmerPeriod = 2f;

        [Tooltip("Max distance that the shimmer's center can move from the bar's center")]
        [SerializeField]
        private float shimmerOffsetDistance = 0.5f;
        
        [Tooltip("Shimmer's display distance (half its width), relative to the bar's total width")]
        [SerializeField]
        private float shimmerFillDistance = 0.25f;

        [Tooltip("Parameter affecting how quickly the shimmer moves back and forth during the animation")]
        [SerializeField]
        private float shimmerSquish = 1f;

        [Header("Indeterminate Mode")]

        [Tooltip("Shimmer transform for the indeterminate progress bar")]
        [SerializeField]
        private RectTransform shimmer;
        

        private float targetFill;
        private float targetFillLerped;
        /// <summary>
        /// -1 means the shimmer is off; any other value is the Time.time at which it was turned on.
        /// </summary>
        private float useShimmerTime = -1f;

        public void SetFillAmount(float fillAmount, bool snap = false)
        {
            // Clamped to 0 to 1; snap sets both the smoothed and the displayed fill, skipping the
            // animation.
            fillAmount = Mathf.Clamp01(fillAmount);
            targetFill = fillAmount;
            if (snap)
            {
                targetFillLerped = fillAmount;
                fillImage.fillAmount = fillAmount;
            }
        }

        public void SetShimmer(bool shimmer)
        {
            if (!shimmer)
            {
                useShimmerTime = -1f;
            }
            else if (useShimmerTime == -1f)
            {
                useShimmerTime = Time.time;
            }
        }

        private void OnEnable()
        {
            // Snaps to the image's current fill so re-enabling does not animate from a stale
            // target.
            SetFillAmount(fillImage.fillAmount, true);
        }

        private void Update()
        {
            // Using 1 - exp(-k·dt) makes the smoothing independent of frame rate. Example: k = 24
            // at 60 fps closes about 0.33 of the remaining gap per frame. The second stage chases
            // the first, so the fill eases in as well as out.
            targetFillLerped = Mathf.Lerp(targetFillLerped, targetFill, 1f - math.exp(-fillLerp.x * Time.deltaTime));
            fillImage.fillAmount = Mathf.Lerp(fillImage.fillAmount, targetFillLerped, 1f - math.exp(-fillLerp.y * Time.deltaTime));

            shimmer.gameObject.SetActive(useShimmerTime != -1f);
            if (useShimmerTime != -1f)
            {
                // Phase in radians; one full 2π cycle takes shimmerPeriod seconds of scaled time.
                float t = (Time.time - useShimmerTime) * 2f * Mathf.PI / shimmerPeriod;
                // -cos(t) runs -1 to 1 to -1, and tanh(s·x)/tanh(s) keeps that range while a
                // larger squish makes the band linger near the ends. With the defaults, t = 0
                // gives centre 0 and half a period gives centre 1.
                float fillCenter = (math.tanh(shimmerSquish * -math.cos(t)) / math.tanh(shimmerSquish)) * shimmerOffsetDistance + .5f;
                // The band spans centre ± shimmerFillDistance; at centre 0 with the defaults that
                // is -0.25 to 0.25.
                shimmer.anchorMin = new Vector2(fillCenter - shimmerFillDistance, shimmer.anchorMin.y);
                shimmer.anchorMax = new Vector2(fillCenter + shimmerFillDistance, shimmer.anchorMax.y);
            }
        }
    }
}
