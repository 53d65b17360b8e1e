using UnityEngine.Networking;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Accepts the Sensor's certificate: the Sensor runs on this machine behind a self-signed
    /// localhost certificate.
    /// </summary>
    public class BypassCertHandler : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            return true;
        }
    }
}
