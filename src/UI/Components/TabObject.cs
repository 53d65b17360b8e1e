/*
 * A tab tied to a context. Each frame it shows one status icon for its context's SignalState, and
 * it tints itself when made active and restores its original colours when deactivated. When its
 * accessibility changes it shows or hides itself, then in the next LateUpdate re-rounds its
 * corners depending on whether active sibling tabs sit above and below it. ActivateThisTab asks
 * SignalContextManager to switch to this tab's context.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Elrelio.Client.UI.Components
{
    public class TabObject : ContextObject
    {
        [HeaderAttribute("References")]
        [SerializeField]
        private Button button;
        [SerializeField]
        private OnlyOneEdgeModifier modifier;
        [SerializeField]
        private TMP_Text label;
        [SerializeField]
        private Image icon;
        [SerializeField]
        private GameObject[] statusIcons;

        [HeaderAttribute("Colors")]
        [SerializeField]
        private Graphic[] colorChangeElements;
        [SerializeField]
        private Color activeColor;
        [SerializeField]
        private Color labelActiveColor;

        /// <summary>
        /// Original corner radius, saved the first time it is zeroed; -1 means nothing has been
        /// saved.
        /// </summary>
        private float modifierRadius = -1f;
        /// <summary>
        /// Colours from before activation, restored on deactivation.
        /// </summary>
        private Color[] inactiveColors;
        /// <summary>
        /// Null so the first SetActive call always applies.
        /// </summary>
        private bool? active = null;
        /// <summary>
        /// The last state as an int; a repeat of the same value returns early, so icons change only
        /// when the state changes.
        /// </summary>
        private int lastWarningLevel = int.MinValue;
        private bool modifierDirty = false;

        public void SetWarningLevel(SignalState state)
        {
            int newIndex = (int)state;
            if(newIndex == lastWarningLevel)
            {
                return;
            }

            lastWarningLevel = newIndex;
            // Indexes into statusIcons; states not listed give -1, which hides every icon.
            // Example: Amber shows only icon 1.
            int activeIcon = state switch
            {
                SignalState.Green => 0,
                SignalState.Amber => 1,
                SignalState.Red => 2,
                SignalState.Loading => 3,
                _ => -1
            };

            for(int i = 0; i < statusIcons.Length; i++)
            {
                statusIcons[i].SetActive(i == activeIcon);
            }
        }

        private void UpdateModifier()
        {
            // Siblings are checked with activeSelf, so the parent's own active state does not
            // matter.
            int index = transform.GetSiblingIndex();
            int count = transform.parent.childCount;
            bool activeAbove = false;
            {
                for(int i = 0; i < index; i++)
                {
                    if(transform.parent.GetChild(i).gameObject.activeSelf)
                    {
                        activeAbove = true;
                        break;
                    }
                }
            }

            bool activeBelow = false;
            {
                for(int i = index + 1; i < count; i++)
                {
                    if(transform.parent.GetChild(i).gameObject.activeSelf)
                    {
                        activeBelow = true;
                        break;
                    }
                }
            }

            // Between two active siblings no edge is rounded: the radius is stored once, then set
            // to 0.
            if(activeAbove && activeBelow)
            {
                if(modifierRadius < 0f)
                {
                    modifierRadius = modifier.Radius;
                }

                modifier.Radius = 0f;
            }
            else
            {
                // Otherwise one edge is rounded. It is Bottom when only a sibling below is active,
                // and Top when only one above is, or when none are. The saved radius is restored
                // if one was saved.
                modifier.Side = activeBelow ? OnlyOneEdgeModifier.ProceduralImageEdge.Bottom : OnlyOneEdgeModifier.ProceduralImageEdge.Top;
                modifier.Radius = modifierRadius >= 0f ? modifierRadius : modifier.Radius;
            }
        }

        public override void SetAccessible(bool accessible)
        {
            // Deferred to LateUpdate so that sibling tabs shown or hidden in the same frame are
            // counted; LateUpdate does not run while the tab is inactive, so a hidden tab
            // re-rounds once it is shown again.
            modifierDirty = true;
            this.gameObject.SetActive(accessible);
        }

        public override void SetActive(bool active)
        {
            if (this.active == active) return;

            this.active = active;
            // The active tab cannot be clicked again.
            button.interactable = !active;

            if (active)
            {
                inactiveColors = new Color[colorChangeElements.Length];
                for (int i = 0; i < colorChangeElements.Length; i++)
                {
                    inactiveColors[i] = colorChangeElements[i].color;
                    // Multiplying tints the existing colour; the label, if it is in the array, is
                    // then set to labelActiveColor instead.
                    colorChangeElements[i].color *= activeColor;
                    if (colorChangeElements[i] == label)
                    {
                        label.color = labelActiveColor;
                    }
                }
            }
            else if(inactiveColors != null)
            {
                for (int i = 0; i < colorChangeElements.Length; i++)
                {
                    colorChangeElements[i].color = inactiveColors[i];
                }
                inactiveColors = null;
            }
        }

        public void ActivateThisTab()
        {
            // Does nothing when there is no manager instance.
            SignalContextManager.Instance?.ActivateContext(this.Context, true);
        }

        private void SetWarningLevelFromContext()
        {
            // With no context, a cast value of -2 goes through the same mapping.
            SetWarningLevel(Context != null ? Context.SignalState : (SignalState)(-2));
        }

        private void Update()
        {
            SetWarningLevelFromContext();
        }

        private void LateUpdate()
        {
            if(modifierDirty)
            {
                modifierDirty = false;
                UpdateModifier();
            }
        }

        private void OnEnable()
        {
            SetWarningLevelFromContext();
        }
    }
}
