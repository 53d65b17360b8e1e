using System.Collections.Generic;

namespace Elrelio.Client.Services.Clipboard
{
    /// <summary>
    /// Describes the app's ability to read the System Clipboard.
    /// </summary>
    public enum ClipboardSupport
    {
        /// <summary>
        /// First member, so default(ClipboardSupport) is Unspecified. An uninitialized field never
        /// reads as Allow or Deny; callers must treat it as no answer.
        /// </summary>
        Unspecified,
        Ask,
        Allow,
        Deny,
    }

    /// <summary>
    /// Describes a service that can read files from the OS clipboard.
    /// </summary>
    public interface IClipboardManager
    {
        /// <summary>
        /// Check the app's ability to read the System Clipboard.
        /// </summary>
        /// <returns>A <see cref="ClipboardSupport"/> enum representation of the test.</returns>
        ClipboardSupport GetClipboardSupport();

        /// <summary>
        /// Check if there are files present in the clipboard.
        /// </summary>
        /// <returns>True if files are in the clipboard, false otherwise.</returns>
        bool AreFilesInClipboard();

        /// <summary>
        /// Check if there is an image present in the clipboard.
        /// </summary>
        /// <returns>True if an image is in the clipboard, false otherwise.</returns>
        bool IsImageInClipboard();

        /// <summary>
        /// Count the number of files present in the clipboard.
        /// </summary>
        /// <returns>The number of files in the clipboard.</returns>
        int CountFilesInClipboard();

        /// <summary>
        /// Enumerate the file paths on disk present in the clipboard.
        /// </summary>
        /// <returns>An enumerable for all file paths within the clipboard.</returns>
        IEnumerable<string> ReadClipboardFiles();

        /// <summary>
        /// Snag the image bytes from the clipboard.
        /// </summary>
        /// <returns>The PNG/BMP-encoded image bytes in the clipboard.</returns>
        byte[] ReadClipboardImageToPng();
    }
}
