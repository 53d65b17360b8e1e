/*
 * Screen that is valid after a capture failed for insufficient permissions, and offers a retry.
 * While it is enabled it keeps the window from closing. On disable it clears the capture service's
 * last result, so its own validity query stops matching.
 */
using Elrelio.Client.Services.Capture;
using Elrelio.Client.Window;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class FilePermissionsScreen : FileScreenController
    {
        public override bool HandleActiveQuery()
        {
            return CaptureService.Instance != null && CaptureService.Instance.LastResult?.CaptureStatus
                is CaptureResult.Status.FailureInsufficientPermissions;
        }

        public void OnRetryButton()
        {
            CaptureService.Instance.BeginScreenCapture();
        }

        private void OnEnable()
        {
            WindowVisibilityManager.PreventClosing();
        }

        private void OnDisable()
        {
            CaptureService.Instance.LastResult = null; // reset usability state
            WindowVisibilityManager.ReleasePreventClosing();
        }
    }
}
