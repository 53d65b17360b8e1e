/*
 * Stands in for platforms without clipboard support. It reports no files, no image and Unspecified
 * support. Both read methods return null, so callers of ReadClipboardFiles here get null rather
 * than an empty list.
 */
using JetBrains.Annotations;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using Unity.Profiling;

namespace Elrelio.Client.Services.Clipboard
{
    /// <summary>
    /// Clipboard hijinks for unsupported platforms.
    /// </summary>
    public class UnsupportedClipboardManager : IClipboardManager
    {
        /// <inheritdoc />
        public ClipboardSupport GetClipboardSupport()
        {
            return ClipboardSupport.Unspecified;
        }

        /// <inheritdoc />
        public bool AreFilesInClipboard()
        {
            return false;
        }

        /// <inheritdoc />
        public int CountFilesInClipboard()
        {
            return 0;
        }

        /// <inheritdoc />
        public bool IsImageInClipboard()
        {
            return false;
        }

        /// <inheritdoc />
        public System.Collections.Generic.IEnumerable<string> ReadClipboardFiles()
        {
            // Returns null, not an empty sequence; enumerating the result without a null check
            // throws.
            return null;
        }

        /// <inheritdoc />
        public byte[] ReadClipboardImageToPng()
        {
            // Null matches the "no image" result that ClipboardManager.ExportClipboardImageToFile
            // checks for.
            return null;
        }
    }
}
