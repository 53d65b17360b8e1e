/*
 * Each frame, shows the connecting panel for a generic connection failure and the
 * unverified-device panel for an unregistered device. Any other failure reason hides both panels.
 */
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Utility;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class ConnectingUIController : MonoBehaviour
    {
        [SerializeField] private ConnectingDataController dataController;
        [SerializeField] private GameObject connectingPanel;
        [SerializeField] private GameObject unverifiedDevicePanel;

        private void OnEnable()
        {
            // Calling Update here sets the panels as soon as the object is enabled, before the
            // first frame's Update runs.
            Update();
        }

        void Update()
        {
            var reason = dataController.FailureReason;

            connectingPanel.SetActive(reason == ConnectionFailureReason.Generic);

            unverifiedDevicePanel.SetActive(reason == ConnectionFailureReason.UnregisteredDevice);
        }
    }
}
