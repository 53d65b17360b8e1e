/*
 * Capture screen of the file view, active while the capture service is in its preflight or
 * capturing stage, and starting a screen capture each time it is enabled.
 */
using Elrelio.Client.Services.Capture;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class FileCaptureScreen : FileScreenController
    {
        public override bool HandleActiveQuery()
        {
            if (CaptureService.Instance == null)
                return false;
            
            var stage = CaptureService.Instance.Stage;
            return stage is CaptureService.CaptureStage.Capturing or CaptureService.CaptureStage.Preflight;
        }

        private void OnEnable()
        {
            CaptureService.Instance.BeginScreenCapture();
        }
    }
}
