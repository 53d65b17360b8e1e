/*
 * Animates a context menu open and closed. A right click or Activate starts a coroutine that eases
 * transitionAmount from its current value toward 1, and Deactivate eases it toward 0. Each step
 * goes through EvaluateTransition, which slides the menu's anchors relative to the pivot and shows
 * the menu and raycast blocker whenever the amount is above zero. The menu closes instantly when
 * disabled and with animation when the application loses focus.
 */
using Elrelio.Client.UI.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Components
{
    public class ContextMenuHandler : MonoBehaviour, IPointerClickHandler
    {
        #region Variables

        [Header("References")]
        [SerializeField] private GameObject rootMenuObject;
        [SerializeField] private RectTransform menuPivot;
        [SerializeField] private RectTransform menuTransform;
        [SerializeField] private GameObject raycastBlocker;

        [Header("Transition")]
        [SerializeField] private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [SerializeField] private float transitionDuration;

        private Coroutine transitionCrt;
        private float transitionAmount;
        private Vector2 lastPivot;

        #endregion

        #region Public API

        public void Activate()
        {
            BeginTransition(1, transitionDuration);
        }

        public void Deactivate()
        {
            BeginTransition(0, transitionDuration);
        }

        public void DeactivateInstant()
        {
            BeginTransition(0, 0);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (UIUtility.TreatAsRightClick(eventData))
                Activate();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Stops any running transition first so two coroutines never write transitionAmount at
        /// once. A duration of zero or less snaps straight to the end value without a coroutine.
        /// </summary>
        private void BeginTransition(float endAmount, float transitionDuration)
        {
            if (transitionCrt != null)
                StopCoroutine(transitionCrt);

            // Begin transition, or snap to it
            if (transitionDuration > 0)
            {
                transitionCrt = StartCoroutine(TransitionCrt(endAmount, transitionDuration));
            }
            else
            {
                transitionAmount = endAmount;
                EvaluateTransition(transitionAmount);
            }
        }

        #endregion

        #region Coroutines

        /// <summary>
        /// Starts from the current amount, so reversing mid-way continues from the partial
        /// position. Example: with a duration of 0.2 s and 0.1 s elapsed, progress is 0.5, which
        /// the curve maps before lerping. The loop exits before progress reaches 1, so the end
        /// value is applied explicitly afterwards.
        /// </summary>
        private System.Collections.IEnumerator TransitionCrt(float endAmount, float transitionDuration)
        {
            var startTime = Time.time;
            var startAmount = transitionAmount;

            while (Time.time - startTime < transitionDuration)
            {
                var progress = (Time.time - startTime) / transitionDuration;
                transitionAmount = Mathf.Lerp(startAmount, endAmount, transitionCurve.Evaluate(progress));
                EvaluateTransition(transitionAmount);
                yield return null;
            }

            transitionAmount = endAmount;
            EvaluateTransition(transitionAmount);
        }

        /// <summary>
        /// anchorMin.y = (2·pivot.y − 1)·(1 − amount), and anchorMax lies one unit beyond it, so
        /// the anchors span a parent-sized box. With pivot.y 1, a closed menu sits at y 1 (one
        /// parent height up) and an open one at y 0; with pivot.y 0.5, the menu never moves.
        /// </summary>
        private void EvaluateTransition(float amount)
        {
            menuTransform.anchorMin = new Vector2(0, ((menuPivot.pivot.y * 2) - 1) * (1 - amount));
            menuTransform.anchorMax = menuTransform.anchorMin + Vector2.one;

            raycastBlocker.SetActive(amount > 0);
            rootMenuObject.SetActive(amount > 0);
        }

        #endregion

        #region MonoBehaviour

        private void Start()
        {
            // Applies the starting state; transitionAmount begins at 0, so the menu and blocker
            // start hidden.
            lastPivot = menuPivot.pivot;
            EvaluateTransition(transitionAmount);
        }

        /// <summary>
        /// The anchor offset depends on the pivot, so a pivot change re-applies the current amount.
        /// </summary>
        private void Update()
        {
            // Refresh when the pivot changes
            if (lastPivot != menuPivot.pivot)
            {
                lastPivot = menuPivot.pivot;
                EvaluateTransition(transitionAmount);
            }
        }

        private void OnDisable()
        {
            // Just instantly close the menu
            DeactivateInstant();
        }

        private void OnApplicationFocus(bool focus)
        {
            // Close when we lose focus
            if (!focus)
                Deactivate();
        }

        #endregion
    }
}
