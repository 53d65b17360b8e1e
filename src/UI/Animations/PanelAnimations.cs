/*
 * Shows and hides a panel by fading its CanvasGroup and scaling it between startScale and 1,
 * growing from a point that follows another UI element. Animate drives animationT toward 1 or 0
 * through a coroutine, UpdateAnimation turns animationT into alpha, scale and pivot, and the
 * object is deactivated once a hide finishes. The growth point comes from pivotSource's pivot
 * within pivotSourceContainer, or else from pivotSourceFallback's DockState.
 */
using System.Collections;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window.Dragging;
using Unity.Mathematics;
using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
    public class PanelAnimations : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private CanvasGroup targetGroup;
        [SerializeField]
        private RectTransform targetTransform;
        [SerializeField]
        private RectTransform pivotSource;
        [SerializeField]
        private RectTransform pivotSourceContainer;
        [SerializeField]
        private WindowDragManager pivotSourceFallback;

        [Header("Animation")]
        [SerializeField]
        private float duration = 0.5f;
        [SerializeField]
        private float startScale = 0.5f;
        [SerializeField]
        private AnimationCurve curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        private Coroutine animCrt;
        private float animationT;
        private bool currentActive;
        private Vector2? pivotWorld;

        public float AnimationT => animationT;

        /// <summary>
        /// Repeated calls with the current state do nothing. Raycast blocking switches at once,
        /// before any animation runs. When the component is not active and enabled, animationT
        /// jumps straight to its end value.
        /// </summary>
        public void Animate(bool active)
        {
            if (currentActive == active)
            {
                return;
            }

            currentActive = active;

            if (animCrt != null)
            {
                StopCoroutine(animCrt);
                animCrt = null;
            }

            if (active)
            {
                gameObject.SetActive(true);
            }

            targetGroup.blocksRaycasts = active;

            if (isActiveAndEnabled)
            {
                animCrt = StartCoroutine(AnimationCrt(active));
                return;
            }

            animationT = active ? 1 : 0;
        }

        /// <summary>
        /// Keeps the panel hidden at load unless Animate(true) already ran.
        /// </summary>
        private void Awake()
        {
            if (!currentActive)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            pivotWorld = null;
            UpdateAnimation();
        }

        private IEnumerator AnimationCrt(bool active)
        {
            pivotWorld = null;
            // Starting from the current animationT lets a reversal continue smoothly; for example,
            // hiding at 0.6 goes from 0.6 to 0 rather than from 1 to 0.
            float startT = animationT;
            float endT = active ? 1 : 0;

            yield return null;

            yield return AnimationUtility.AnimateCrt(duration, t =>
            {
                animationT = Mathf.Lerp(startT, endT, curve.Evaluate(t));
                UpdateAnimation();
            });

            if (!active)
            {
                gameObject.SetActive(false);
            }
        }

        private void UpdateAnimation()
        {
            if (pivotSource != null && pivotSource.gameObject.activeInHierarchy
                && pivotSourceContainer != null && pivotSourceContainer.gameObject.activeInHierarchy)
            {
                Rect containerRect = UIUtility.GetWorldRect(pivotSourceContainer);
                // Lerping the container rect by pivotSource's pivot gives a world point; for
                // example, pivot (0.5, 0.5) is the container's center. If both sources are not
                // active, the previous point is kept until OnEnable or a new animation clears it.
                pivotWorld = (Vector2)math.lerp((float2)containerRect.min, (float2)containerRect.max, (float2)pivotSource.pivot);
            }

            // Scale is reset to 1 before measuring, so the world rect has the unscaled size.
            targetTransform.localScale = Vector3.one;
            Rect targetRect = UIUtility.GetWorldRect(targetTransform);

            // A zero-size rect would make the unlerp divide by zero, so in that case the pivot is
            // left unchanged.
            if (targetRect.width > 0f && targetRect.height > 0f)
            {
                Vector2 oldPivot = targetTransform.pivot;

                if (pivotWorld.HasValue)
                {
                    targetTransform.pivot = (Vector2)math.unlerp((float2)targetRect.min, (float2)targetRect.max, (float2)pivotWorld.Value);
                }
                else if (pivotSourceFallback != null && pivotSourceFallback.gameObject.activeInHierarchy)
                {
                    targetTransform.pivot = new Vector2(
                        pivotSourceFallback.DockState.x ? 0 : 1,
                        pivotSourceFallback.DockState.z ? 0 : 1);
                }

                // Moving anchoredPosition by the pivot change times the size keeps the rect in
                // place: with width 200, changing the pivot x from 0.5 to 1 adds 100 to x.
                targetTransform.anchoredPosition += (targetTransform.pivot - oldPivot) * targetTransform.rect.size;
            }

            targetGroup.alpha = animationT;
            targetTransform.localScale = Vector3.one * Mathf.Lerp(startScale, 1f, animationT);
        }
    }
}
