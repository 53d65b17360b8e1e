using System;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// How ImageCache downloads and prepares an image.
    /// </summary>
    [Serializable]
    public class ImageRequestOptions
    {
        public bool LimitMaxConcurrentRequests = true;
        /// <summary>Asks the server for the content type when the URL has no known extension.</summary>
        public bool ExtraImageChecks;
        public bool IsReadable;
        public bool PadBorder;
        public bool ReportErrors = true;
    }
}
