/*
 * Mirrors a refresh-state source on a button. Each frame Update polls GetRefreshState, and only
 * when the state differs from the last one applied does it toggle the container, swap the refresh
 * and loading icons, set interactability and choose the tooltip. Inactive hides the whole
 * container.
 */
using Elrelio.Client.UI.Components.Tooltips;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    public class RefreshButton : MonoBehaviour
    {
        /// <summary>
        /// Typed as MonoBehaviour so it can be assigned in the inspector; Awake logs an error if it
        /// does not implement IRefreshStateSource, and Update casts it on every frame.
        /// </summary>
        [SerializeField]
        private MonoBehaviour refreshStateSource;

        [SerializeField]
        private GameObject rootContainer;

        [SerializeField]
        private Button button;

        [SerializeField]
        private Tooltip tooltip;

        [SerializeField]
        private GameObject refreshIcon;

        [SerializeField]
        private GameObject loadingIcon;

        [SerializeField]
        private string activeTooltip;

        [SerializeField]
        private string refreshingTooltip;

        [SerializeField]
        private string cooldownSuccessTooltip;

        [SerializeField]
        private string cooldownFailTooltip;

        /// <summary>
        /// Null means nothing has been applied yet, so the first comparison in Update never matches
        /// and the visuals are always set.
        /// </summary>
        private RefreshState? lastState = null;

        private void Update()
        {
            RefreshState state = (refreshStateSource as IRefreshStateSource).GetRefreshState();
            if (lastState == state)
            {
                return;
            }

            lastState = state;
            if (state == RefreshState.Inactive)
            {
                rootContainer.SetActive(false);
                return;
            }

            rootContainer.SetActive(true);
            // The refresh icon shows in every visible state except Refreshing, where the loading
            // icon replaces it.
            refreshIcon.SetActive(state != RefreshState.Refreshing);
            loadingIcon.SetActive(state == RefreshState.Refreshing);
            // Clicks are allowed only in Active; Refreshing and both cooldown states show the
            // button but block it.
            button.interactable = state == RefreshState.Active;
            tooltip.SetText(GetTooltip(state));
        }

        private string GetTooltip(RefreshState state)
        {
            // Any state without its own arm gets an empty tooltip.
            return state switch
            {
                RefreshState.Active => activeTooltip,
                RefreshState.Refreshing => refreshingTooltip,
                RefreshState.CooldownSuccess => cooldownSuccessTooltip,
                RefreshState.CooldownFail => cooldownFailTooltip,
                _ => ""
            };
        }

        private void OnEnable()
        {
            // Clearing the cache makes re-enabling reapply the visuals even if the state did not
            // change while the object was disabled.
            lastState = null;
            Update();
        }

        private void Awake()
        {
            if (!(refreshStateSource is IRefreshStateSource))
            {
                Debug.LogError($"{nameof(refreshStateSource)} must be implement {nameof(IRefreshStateSource)}");
            }
        }
    }
}
