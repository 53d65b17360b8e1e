using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility
{
    /// <summary>
    /// A list row that expands and collapses when clicked. Height animates between the collapsed
    /// and the expanded content's preferred heights, and each change is told to the nearest
    /// IHeightChangeListener above it.
    /// </summary>
    public class CollapseElement : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private RectTransform collapsedContent;
        [SerializeField] private RectTransform expandedContent;
        [SerializeField] private float animationDuration = 0.2f;
        [SerializeField] private UnityEvent onExpand;

        private float collapsedHeight;
        private float expandedHeight;
        private float expansion;

        public bool IsExpanded { get; private set; }
        public bool IsPartiallyExpanded => expansion > 0;
        public float Height => Mathf.Lerp(collapsedHeight, expandedHeight, expansion);

        /// <summary>
        /// A click only flips the target state. Update then animates expansion toward it, and on
        /// collapse the expanded content stays active until expansion reaches 0, so it stays
        /// visible while shrinking.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            IsExpanded = !IsExpanded;
            if (IsExpanded)
            {
                // Activate first: RefreshHeight measures an inactive expanded content as the
                // collapsed height.
                expandedContent.gameObject.SetActive(true);
                RefreshHeight();
                onExpand.Invoke();
            }
        }

        public void SetExpandedInstant(bool expanded)
        {
            IsExpanded = expanded;
            expansion = expanded ? 1 : 0;
            expandedContent.gameObject.SetActive(expanded);
            RefreshHeight();
        }

        /// <summary>
        /// Measures the content again, e.g. after its text changed.
        /// </summary>
        public void RefreshHeight()
        {
            collapsedHeight = LayoutUtility.GetPreferredHeight(collapsedContent);
            // An inactive expanded content counts as the collapsed height, so Height stays at
            // collapsedHeight while fully collapsed.
            expandedHeight = expandedContent.gameObject.activeSelf ? LayoutUtility.GetPreferredHeight(expandedContent) : collapsedHeight;
            NotifyHeightChange();
        }

        private void Update()
        {
            // Clamp01 lands exactly on 0 or 1, so this exact comparison stops the animation once
            // the target is reached.
            if (expansion == (IsExpanded ? 1f : 0f)) return;
            // Example: with a 0.2 s duration and a 0.016 s frame, expansion moves by 0.08 per
            // frame. Max keeps a zero duration from dividing by zero, so the value jumps straight
            // to the target.
            expansion = Mathf.Clamp01(expansion + (IsExpanded ? 1 : -1) * Time.deltaTime / Mathf.Max(animationDuration, 0.0001f));
            // The expanded content is hidden only once fully collapsed, never mid-animation.
            if (expansion == 0)
            {
                expandedContent.gameObject.SetActive(false);
            }
            NotifyHeightChange();
        }

        private void NotifyHeightChange()
        {
            GetComponentInParent<IHeightChangeListener>()?.OnHeightChange(this);
        }
    }
}
