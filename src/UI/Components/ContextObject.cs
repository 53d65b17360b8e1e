using Elrelio.Client.Services.Contexts;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// Base item driven by ContextGroup. Subclasses override these methods to react to
    /// accessibility or to show activation without toggling the GameObject.
    /// </summary>
    public class ContextObject : MonoBehaviour
    {
        [SerializeField] private SignalContext context;
        public SignalContext Context => context;

        public virtual void SetAccessible(bool accessible)
        {
            // Default behavior is that accessibility doesn't do anything
        }

        /// <summary>
        /// Deactivating this GameObject also hides all of its children.
        /// </summary>
        public virtual void SetActive(bool active)
        {
            // Default behavior is to just deactivate/activate the given function
            gameObject.SetActive(active);
        }
    }
}
