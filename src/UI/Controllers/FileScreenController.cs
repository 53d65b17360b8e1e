using Elrelio.Client.Services.Capture;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    /// <summary>
    /// Base for the file panel screens. The files UI controller asks each screen whether it is
    /// valid and toggles it on or off.
    /// </summary>
    public abstract class FileScreenController : MonoBehaviour
    {
        protected FilesUIController uiController;
        
        /// <summary>
        /// Called whenever the UI controller queries the validity of this screen.
        /// </summary>
        /// <returns>True if valid</returns>
        public abstract bool HandleActiveQuery();

        public virtual void UpdateScreenActive(bool active)
        {
            gameObject.SetActive(active);
        }

        /// <summary>
        /// Must be set before ForceActivate, which calls back through this controller.
        /// </summary>
        public void SetUIController(FilesUIController controller)
        {
            uiController = controller;
        }

        public void ForceActivate()
        {
            uiController.ForceActivateScreen(this);
        }
    }
}
