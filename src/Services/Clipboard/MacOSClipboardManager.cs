/*
 * Wraps the native MacNativeTools pasteboard library behind IClipboardManager. The file and image
 * counts are cached and refreshed only when the pasteboard's change count moves. File lists and
 * image bytes are always fetched fresh from native buffers and copied into managed arrays. Every
 * native call returns an MntStatus; on failure the methods fall back to zero, false, an empty
 * list, null or Unspecified instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using Unity.Profiling;

namespace Elrelio.Client.Services.Clipboard
{
    /// <summary>
    /// Supports the manipulation of Mac OS clipboard for NIK.
    /// </summary>
    public class MacOSClipboardManager : IClipboardManager
    {
        /// <summary>
        /// Holds the number of files seen at the last refresh; only UpdateCache writes it.
        /// </summary>
        private int fileCountCache;
        /// <summary>
        /// Holds the number of images seen at the last refresh; only UpdateCache writes it.
        /// </summary>
        private int imageCountCache;
        private static ICustomLogger logger = new PrefixedLogger(nameof(MacOSClipboardManager));
        /// <summary>
        /// Starts as null, so the first successful change-count read always differs and fills both
        /// caches.
        /// </summary>
        private int? lastChangeCount;

        /// <summary>
        /// Each native entry point reports success through MntStatus and passes its result back
        /// through out parameters.
        /// </summary>
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_GetChangeCount(out int changeCount);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_GetPasteboardFilesCount(out int count);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_GetPasteboardImagesCount(out int count);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_RetrievePasteboardFiles(out IntPtr buffer,
            out int bufferLength);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_RetrievePasteboardImage(out IntPtr buffer,
            out int bufferLength);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_GetPasteboardAccessBehavior(out int behavior);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Pasteboard_ClearImageData();

        /// <inheritdoc />
        public ClipboardSupport GetClipboardSupport()
        {
            // Maps the native behavior codes 1, 2 and 3 to Ask, Allow and Deny. An unknown code or
            // a failed call both give Unspecified.
            return MNT_Pasteboard_GetPasteboardAccessBehavior(out int behavior).Success()
                ? behavior switch
                {
                    1 => ClipboardSupport.Ask,
                    2 => ClipboardSupport.Allow,
                    3 => ClipboardSupport.Deny,
                    _ => ClipboardSupport.Unspecified
                }
                : ClipboardSupport.Unspecified;
        }

        /// <inheritdoc />
        public bool AreFilesInClipboard()
        {
            return CountFilesInClipboard() > 0;
        }

        /// <inheritdoc />
        public int CountFilesInClipboard()
        {
            // Refreshes the cache first, so repeated calls between pasteboard changes cost one
            // native change-count query each.
            UpdateCache();
            return fileCountCache;
        }

        /// <inheritdoc />
        public bool IsImageInClipboard()
        {
            UpdateCache();
            return imageCountCache > 0;
        }

        /// <inheritdoc />
        public System.Collections.Generic.IEnumerable<string> ReadClipboardFiles()
        {
            // The native side fills a pointer and a byte length rather than a managed array.
            MntStatus status = MNT_Pasteboard_RetrievePasteboardFiles(out IntPtr buffer, out int bufferLength);
            logger.LogDebug($"{nameof(MNT_Pasteboard_RetrievePasteboardFiles)}: status {status}");

            // Any status other than MNT_OK, such as denied access, yields an empty sequence, not
            // null.
            if (status != MntStatus.MNT_OK)
            {
                return Array.Empty<string>();
            }

            var byteData = new byte[bufferLength];
            Marshal.Copy(buffer, byteData, 0, bufferLength);
            string data = Encoding.UTF8.GetString(byteData);
            // The buffer holds UTF-8 paths separated by NUL characters, and empty entries are
            // dropped. For example, "a.pdf\0b.png\0" gives two paths.
            return data.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <inheritdoc />
        public byte[] ReadClipboardImageToPng()
        {
            MntStatus status = MNT_Pasteboard_RetrievePasteboardImage(out IntPtr buffer, out int bufferLength);
            logger.LogDebug($"{nameof(MNT_Pasteboard_RetrievePasteboardImage)}: status {status}");
            if (status != MntStatus.MNT_OK)
            {
                return null;
            }

            // Copy eagerly to avoid holding our memory indefinitely
            var data = new byte[bufferLength];
            try
            {
                Marshal.Copy(buffer, data, 0, bufferLength);
            }
            finally
            {
                // Runs in finally, so the native image data is cleared even when the copy throws.
                MNT_Pasteboard_ClearImageData();
            }

            return data;
        }

        private void UpdateCache()
        {
            // Counts are re-queried only when the change count can be read and differs from the
            // last one seen. If the read fails, the old cached counts stay in use.
            if (MNT_Pasteboard_GetChangeCount(out int changeCount).Success() &&
                lastChangeCount != changeCount)
            {
                lastChangeCount = changeCount;

                // A failed count query can leave the out value undefined, so it is reset to zero.
                if (!MNT_Pasteboard_GetPasteboardFilesCount(out fileCountCache).Success())
                {
                    fileCountCache = 0;
                }

                if (!MNT_Pasteboard_GetPasteboardImagesCount(out imageCountCache).Success())
                {
                    imageCountCache = 0;
                }
            }
        }
    }
}
