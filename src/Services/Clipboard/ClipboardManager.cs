using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using JetBrains.Annotations;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using Unity.Profiling;
using UnityEngine;

namespace Elrelio.Client.Services.Clipboard
{
    /// <summary>
    /// Provides a unified API for pasteboard/clipboard access to files and images for NIK uploads.
    /// </summary>
    public static class ClipboardManager
    {
        private static ICustomLogger logger = new PrefixedLogger("ClipboardManager");

        /// <summary>
        /// Content hash to exported file path, so pasting the same image again reuses one file.
        /// </summary>
        private static Dictionary<string, string> imageHashToFile = new Dictionary<string, string>();

        private static readonly IClipboardManager manager;

        static ClipboardManager()
        {
            manager = new MacOSClipboardManager();
        }

        /// <summary>
        /// Are there any files in the pasteboard?
        /// </summary>
        /// <returns>true when there is at least one file in the pasteboard.</returns>
        public static bool AreFilesInClipboard() => manager.AreFilesInClipboard();

        /// <summary>
        /// Get the count of files currently in the pasteboard.
        /// </summary>
        /// <returns>The number of files in the pasteboard or zero.</returns>
        public static int CountFilesInClipboard() => manager.CountFilesInClipboard();

        /// <summary>
        /// Get a list of all file paths in the pasteboard.
        /// </summary>
        /// <returns>
        /// List of absolute path names for files in the pasteboard,
        /// or, if the access was denied or if there are no files in the pasteboard,
        /// an empty list.
        /// </returns>
        public static IEnumerable<string> ReadClipboardFiles() => manager.ReadClipboardFiles();

        /// <summary>
        /// Is there a valid image in the pasteboard?
        /// </summary>
        /// <remarks>The list of supported types is tuned for Mac but applies to all platforms.</remarks>
        /// <returns>true when there is a valid image in the pasteboard and is accessible.</returns>
        public static bool IsImageInClipboard() => manager.IsImageInClipboard();

        /// <summary>
        /// Mac-specific: Get the clipboard's support for the NIK application.
        /// </summary>
        /// <returns>ClipboardSupport setting.</returns>
        public static ClipboardSupport GetClipboardSupport() => manager.GetClipboardSupport();

        /// <summary>
        /// Export the image in the pasteboard to a common format file for further processing,
        /// such as NIK job upload.
        /// </summary>
        /// <returns>
        /// Absolute path to the image file in the temporary directory,
        /// or <code>null</code> when no image was found in the pasteboard.
        /// </returns>
        public static string ExportClipboardImageToFile()
        {
            byte[] data = manager.ReadClipboardImageToPng();
            if (data == null)
            {
                return null;
            }

            string hash = BuildHash(data);
            logger.Log("Clipboard image hash: " + hash);
            // Reused only while the file still exists; otherwise a new file is written and the
            // entry replaced.
            if (imageHashToFile.TryGetValue(hash, out string existingPath) &&
                System.IO.File.Exists(existingPath))
            {
                logger.Log("Reused existing matching file " + existingPath);
                return existingPath;
            }

            // The name is stamped to the second in local time, so two exports in the same second
            // depend on GetDeduplicatedPath for distinct names. GetFullPath keeps the cached path
            // absolute.
            string path = System.IO.Path.GetFullPath(FileUtility.GetDeduplicatedPath(
                System.IO.Path.Combine(TempFileManager.TempFileDirectory,
                    $"Clipboard {DateTime.Now:yyyyMMdd-HHmmss}.png")));

            // The entry is stored before writing. If the write throws, the Exists check above
            // skips the entry next time.
            imageHashToFile[hash] = path;
            System.IO.File.WriteAllBytes(path, data);
            logger.Log("Exported clipboard to file " + path);
            return path;
        }

        private static string BuildHash(byte[] data)
        {
            using ProfilerMarker.AutoScope marker = new ProfilerMarker("Build Hash").Auto();
            using HashAlgorithm hasher = MD5.Create();

            byte[] hash = hasher.ComputeHash(data);
            string base64 = Convert.ToBase64String(hash);
            // Byte length, then the 16-byte MD5 digest as 24 base64 characters; a 20480-byte image
            // gives "20480-" followed by those 24 characters.
            return $"{data.Length}-{base64}";
        }
    }
}
