using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Grabs a still frame of a video as a texture. This build has no video decoder, so every
    /// fetch fails and the caller reports the image as not loaded.
    /// </summary>
    public static class VideoFrameFetch
    {
        public static Task<Texture2D> FetchVideoFrame(string url, DownloadedTextureParams parameters, double timeoutSeconds, CancellationToken cancellationToken)
        {
            return Task.FromException<Texture2D>(new NotSupportedException($"No video decoder to fetch a frame of {url}"));
        }
    }
}
