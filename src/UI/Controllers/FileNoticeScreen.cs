/*
 * Screen shown while the capture service is at its notice stage; accepting the notice passes
 * control back to the capture service.
 */
using Elrelio.Client.Services.Capture;

namespace Elrelio.Client.UI.Controllers
{
    public class FileNoticeScreen : FileScreenController
    {
        public override bool HandleActiveQuery()
        {
            return CaptureService.Instance != null && CaptureService.Instance.Stage == CaptureService.CaptureStage.Notice;
        }

        public void OnAcceptNotice()
        {
            CaptureService.Instance.AcceptNotice();
        }
    }
}
