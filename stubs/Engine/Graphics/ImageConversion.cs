// Stand-in for the Unity engine: ImageConversion, decoding and encoding images with SkiaSharp.
using System;
using System.Runtime.InteropServices;
using SkiaSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Replaces the texture's size and pixels with the decoded image (PNG, JPEG, ...).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0)
                return false;
            using SKData encoded = SKData.CreateCopy(data);
            using SKCodec codec = SKCodec.Create(encoded);
            if (codec == null)
                return false;
            // Every image decodes to RGBA32 here, while Unity loads JPEG as RGB24 and PNG as
            // ARGB32.
            SKImageInfo info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            byte[] topDown = new byte[info.BytesSize];
            SKCodecResult result = codec.GetPixels(info, topDown);
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                return false;

            tex.Resize(info.Width, info.Height);
            CopyRowsFlipped(topDown, info.RowBytes, tex.data, info.Width * 4, info.Height, false);
            if (markNonReadable)
                tex.MarkNonReadable();
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return EncodeArrayToPNG(tex.GetPixelData<byte>(0).ToArray(), GraphicsFormat.R8G8B8A8_UNorm, (uint)tex.width, (uint)tex.height);
        }

        // The array is read as texture data: bottom row first.
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            bool bgra;
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_UNorm:
                case GraphicsFormat.R8G8B8A8_SRGB:
                    bgra = false;
                    break;
                case GraphicsFormat.B8G8R8A8_UNorm:
                case GraphicsFormat.B8G8R8A8_SRGB:
                    bgra = true;
                    break;
                default:
                    throw new ArgumentException($"EncodeArrayToPNG: format {format} is not supported by the stand-in");
            }
            int w = (int)width;
            int h = (int)height;
            int stride = rowBytes == 0 ? w * 4 : (int)rowBytes;
            if (array == null || w <= 0 || h <= 0 || array.Length < stride * (h - 1) + w * 4)
                throw new ArgumentException("EncodeArrayToPNG: the array is smaller than the image");

            SKImageInfo info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            byte[] topDown = new byte[w * 4 * h];
            CopyRowsFlipped(array, stride, topDown, w * 4, h, bgra);
            using SKBitmap bitmap = new SKBitmap(info);
            if (bitmap.RowBytes != w * 4)
                throw new InvalidOperationException("EncodeArrayToPNG: unexpected bitmap row size");
            Marshal.Copy(topDown, 0, bitmap.GetPixels(), topDown.Length);
            using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        // Copies width*4 bytes of each row, turning top-down into bottom-up (or back),
        // optionally swapping red and blue.
        private static void CopyRowsFlipped(byte[] source, int sourceStride, byte[] target, int targetStride, int rows, bool swapRedBlue)
        {
            int rowLength = targetStride;
            for (int row = 0; row < rows; row++)
            {
                int targetStart = (rows - 1 - row) * targetStride;
                Buffer.BlockCopy(source, row * sourceStride, target, targetStart, rowLength);
                if (swapRedBlue)
                {
                    for (int i = targetStart; i < targetStart + rowLength; i += 4)
                        (target[i], target[i + 2]) = (target[i + 2], target[i]);
                }
            }
        }
    }
}
