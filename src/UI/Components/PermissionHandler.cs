/*
 * Shows the state of one permission. When the permission is Disabled the whole object is hidden;
 * otherwise exactly one of four buttons (enable, enabled, denied, error) is shown, plus at most
 * one of three help objects, chosen from GrantStatus and IsRequesting. Nothing here observes the
 * tracker, so the view only changes when Setup is called again.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    public class PermissionHandler : MonoBehaviour
    {
        [SerializeField]
        private LoadingButton enableButton;
        [SerializeField]
        private GameObject enabledButton;
        [SerializeField]
        private GameObject deniedButton;
        [SerializeField]
        private GameObject errorButton;
        [SerializeField]
        private GameObject requestHelp;
        [SerializeField]
        private GameObject deniedHelp;
        [SerializeField]
        private GameObject deniedGloballyHelp;

        public void Setup(PermissionTracker permission)
        {
            // Returns before UpdateButtons, so the children keep their previous active states
            // while the object is hidden.
            if (permission.GrantStatus == GrantStatus.Disabled)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            if (permission.GrantStatus == GrantStatus.Allowed)
            {
                UpdateButtons(enabledButton, null);
            }
            else if (permission.GrantStatus == GrantStatus.Denied || permission.GrantStatus == GrantStatus.DeniedGlobally)
            {
                // The help object depends on which kind of denial it is; the fallback arm is not
                // reached from this branch.
                UpdateButtons(deniedButton, permission.GrantStatus switch
                {
                    GrantStatus.Denied => deniedHelp,
                    GrantStatus.DeniedGlobally => deniedGloballyHelp,
                    _ => null
                });
            }
            else if (permission.GrantStatus == GrantStatus.NotRequested)
            {
                // While a request is in progress, the enable button shows its loading state and
                // the request help appears; otherwise no help is shown.
                enableButton.SetLoading(permission.IsRequesting);
                UpdateButtons(enableButton.gameObject, permission.IsRequesting ? requestHelp : null);
            }
            else
            {
                // Any other GrantStatus value falls through to the error button.
                UpdateButtons(errorButton, null);
            }
        }

        /// <summary>
        /// Each object is active only when it is the same reference as the argument, so passing
        /// null for activeHelp hides all three help objects.
        /// </summary>
        private void UpdateButtons(GameObject activeButton, GameObject activeHelp)
        {
            enableButton.gameObject.SetActive(activeButton == enableButton.gameObject);
            enabledButton.SetActive(activeButton == enabledButton);
            deniedButton.SetActive(activeButton == deniedButton);
            errorButton.SetActive(activeButton == errorButton);
            requestHelp.SetActive(activeHelp == requestHelp);
            deniedHelp.SetActive(activeHelp == deniedHelp);
            deniedGloballyHelp.SetActive(activeHelp == deniedGloballyHelp);
        }
    }
}
