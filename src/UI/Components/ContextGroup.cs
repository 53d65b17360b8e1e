/*
 * Shows or hides a group of ContextObject children according to their SignalContext flags,
 * refreshing on enable or when RefreshChildObjects is called. It also toggles one extra object
 * according to how many children are accessible.
 */
using System.Linq;
using Elrelio.Client.Services.Contexts;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    public class ContextGroup : MonoBehaviour
    {
        #region Variables

        [SerializeField] private GameObject deactivateObject;
        [SerializeField] private int minimumAccessibleForActivation = 2;

        private ContextObject[] childObjects;

        #endregion

        #region Public API

        /// <summary>
        /// A child with no context counts as neither accessible nor activated. deactivateObject is
        /// active only when the accessible count reaches minimumAccessibleForActivation; with the
        /// default of 2, a single accessible child keeps it hidden.
        /// </summary>
        public void RefreshChildObjects()
        {
            // Initialize objects if we haven't yet
            InitializeObjects();

            // Enable the appropriate objects
            foreach (var obj in childObjects)
                obj.SetAccessible(obj.Context != null && obj.Context.Accessible);
            foreach (var obj in childObjects)
                obj.SetActive(obj.Context != null && obj.Context.Activated);

            // Activate/deactivate as necessary
            if (deactivateObject != null)
                deactivateObject.SetActive(childObjects.Count(c => c.Context != null && c.Context.Accessible) >= minimumAccessibleForActivation);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gathers children once, including inactive ones, because ContextObject.SetActive hides a
        /// child by deactivating its GameObject and that child must still be refreshed later.
        /// </summary>
        private void InitializeObjects()
        {
            if (childObjects == null)
                childObjects = GetComponentsInChildren<ContextObject>(true);
        }

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            RefreshChildObjects();
        }

        #endregion
    }
}
