using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Grabs a still frame of a video as a texture: a VideoPlayer on the URL, rendering for the API
    /// only, is prepared and played, and its first frame is copied into a Texture2D. An error, the
    /// timeout or the token gives no texture; the player is destroyed either way.
    /// </summary>
    public static class VideoFrameFetch
    {
        public static async Task<Texture2D> FetchVideoFrame(string url, DownloadedTextureParams parameters, double timeoutSeconds, CancellationToken cancellationToken)
        {
            var playerObject = new GameObject("VideoFrameFetch");
            try
            {
                var player = playerObject.AddComponent<VideoPlayer>();
                var frameReady = new TaskCompletionSource<bool>();
                player.renderMode = VideoRenderMode.APIOnly;
                player.source = VideoSource.Url;
                player.url = url;
                player.sendFrameReadyEvents = true;
                player.prepareCompleted += source => source.Play();
                player.frameReady += (_, _) => frameReady.TrySetResult(true);
                player.errorReceived += (_, _) => frameReady.TrySetResult(false);
                player.Prepare();

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                using (timeout.Token.Register(() => frameReady.TrySetResult(false)))
                {
                    if (!await frameReady.Task)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return null;
                    }
                }

                Texture frame = player.texture;
                var texture = new Texture2D(frame.width, frame.height, TextureFormat.RGBA32, parameters.mipmapChain);
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = (RenderTexture)frame;
                texture.ReadPixels(new Rect(0, 0, frame.width, frame.height), 0, 0);
                RenderTexture.active = previous;
                texture.Apply(parameters.mipmapChain, !parameters.readable);
                return texture;
            }
            finally
            {
                UnityEngine.Object.Destroy(playerObject);
            }
        }
    }
}
