/*
 * Reads files and images from the Windows clipboard through the native ClipboardUtils library,
 * turning its integer result codes into values or null. File paths arrive as one UTF-16 string
 * that is split on '|'. Images arrive as raw pixel bytes, which are copied into managed memory and
 * encoded as PNG. Clipboard support is always reported as Allow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Elrelio.Client.Services.Logging;
using UnityEngine;

namespace Elrelio.Client.Services.Clipboard
{
  public class Win32ClipboardManager : IClipboardManager
  {
    private static ICustomLogger logger = new PrefixedLogger(nameof(Win32ClipboardManager));

    [DllImport("ClipboardUtils", EntryPoint = "HasClipboardFiles")]
    private static extern int HasClipboardFiles();

    [DllImport("ClipboardUtils", EntryPoint = "RetrieveClipboardFiles",
      CharSet = CharSet.Unicode)]
    private static extern int RetrieveClipboardFiles(out IntPtr stringPtr, out int stringLength);

    [DllImport("ClipboardUtils", EntryPoint = "HasClipboardImage")]
    private static extern int HasClipboardImage();

    [DllImport("ClipboardUtils", EntryPoint = "RetrieveClipboardImage")]
    private static extern int RetrieveClipboardImage(out int width, out int height,
      out IntPtr data, out long dataSize);

    [DllImport("ClipboardUtils", EntryPoint = "ClearImageData")]
    private static extern void ClearImageData();

    public ClipboardSupport GetClipboardSupport()
    {
      return ClipboardSupport.Allow;
    }

    public bool AreFilesInClipboard()
    {
      // Any nonzero result counts as present.
      int result = HasClipboardFiles();
      return result != 0;
    }

    public bool IsImageInClipboard()
    {
      int result = HasClipboardImage();
      return result != 0;
    }

    public int CountFilesInClipboard()
    {
      // Counting reads and splits the whole list, and an unreadable list counts as zero.
      return ReadClipboardFiles()?.Count() ?? 0;
    }

    public IEnumerable<string> ReadClipboardFiles()
    {
      int result = RetrieveClipboardFiles(out IntPtr ptr, out int length);

      switch (result)
      {
        // Codes 2 and 5 return null without logging; any other nonzero code is logged as an error.
        case 2:
        case 5:
          break;
        case 0:
          string str = Marshal.PtrToStringUni(ptr, length);
          if (str == null)
          {
            logger.LogError("Failed to read file from clipboard: error converting to string");
            return null;
          }
          // For "C:\a.txt|C:\b.png" this yields two paths.
          return str.ToString().Split('|');

        default:
          logger.LogError($"Failed to read file from clipboard: error {result}");
          break;
      }
      return null;
    }

    public byte[] ReadClipboardImageToPng()
    {
      int result = RetrieveClipboardImage(out int width, out int height,
        out IntPtr ptr, out long size);

      switch (result)
      {
        case 2:
          break;
        case 0:
          // The byte array and Marshal.Copy take int lengths, so larger buffers are rejected
          // before allocating.
          if (size > int.MaxValue)
          {
            logger.LogError($"Image size is too large ({size})");
            return null;
          }
          byte[] data = new byte[size];
          Marshal.Copy(ptr, data, 0, (int)size);
          // Called after the copy, once the managed array holds the pixels.
          ClearImageData();

          // The bytes are read as 8-bit BGRA sRGB pixels at the reported width and height.
          return ImageConversion.EncodeArrayToPNG(
            data, UnityEngine.Experimental.Rendering.GraphicsFormat.B8G8R8A8_SRGB,
            (uint)width, (uint)height);

        default:
          logger.LogError($"Failed to read image from clipboard: error {result}");
          break;
      }
      return null;
    }
  }
}
