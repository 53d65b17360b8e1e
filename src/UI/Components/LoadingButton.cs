/*
 * Puts a Button into a loading state by turning off its interactivity and swapping between
 * optional loading and not-loading objects. By default the component leaves the loading state
 * whenever it is enabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(Button))]
    public class LoadingButton : UIBehaviour
    {
        #region Variables

        [SerializeField] [Tooltip("Optional loading GameObject to display while the button is not interactable")]
        private GameObject loadingObject;

        [SerializeField] [Tooltip("Optional GameObject to display while the button is interactable / not loading")]
        private GameObject notLoadingObject;

        [SerializeField] [Tooltip("Whether this button's loading state should reset when it's reenabled")]
        protected bool resetStateOnEnable = true;

        private Button button;
        /// <summary>
        /// Reads Selectable.IsInteractable, which also reflects parent CanvasGroups that block
        /// interaction, not just the interactable flag.
        /// </summary>
        public bool Interactable => button.IsInteractable();

        #endregion

        #region Public Methods

        public virtual void SetLoading(bool loading)
        {
            // Fetches the Button lazily because SetLoading can run before Awake, for example on an
            // object that has not yet been activated.
            if (button == null)
                button = GetComponent<Button>();

            button.interactable = !loading;

            if (loadingObject != null)
                loadingObject.SetActive(loading);

            if (notLoadingObject != null)
                notLoadingObject.SetActive(!loading);
        }

        #endregion

        #region MonoBehaviour

        protected override void Awake()
        {
            base.Awake();

            button = GetComponent<Button>();
        }

        protected override void OnEnable()
        {
            // Stop loading since we just reenabled
            if (resetStateOnEnable)
                SetLoading(false);
        }

        #endregion
    }
}
