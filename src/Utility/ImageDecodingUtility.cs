using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Decodes the image formats that the download handler could not.
    /// </summary>
    public static class ImageDecodingUtility
    {
        public static Task<Texture2D> NativeDecodeAsync(NativeArray<byte>.ReadOnly data, DownloadedTextureParams parameters)
        {
            // LoadImage replaces the 2x2 size with the image's own size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, parameters.mipmapChain);
            // With readable off, the pixels leave CPU memory after upload. A failed decode
            // resolves to a null texture, not a faulted task.
            if (!texture.LoadImage(data.ToArray(), !parameters.readable))
            {
                Object.Destroy(texture);
                texture = null;
            }
            return Task.FromResult(texture);
        }
    }
}
