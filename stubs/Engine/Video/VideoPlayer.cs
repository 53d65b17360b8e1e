// Stand-in for the Unity engine: UnityEngine.Video.VideoPlayer, with the members the client uses. Its decoder
// is ffmpeg from npm (@ffmpeg-installer/ffmpeg, installed by stubs/start-services.sh): Prepare reads the first
// frame of the URL from ffmpeg as PNG and loads it into the player's texture as the engine loads any image;
// what ffmpeg can't decode is reported through errorReceived.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3,
        APIOnly = 4,
    }

    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1,
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        private Process decoder;
        private bool playing;

        public VideoRenderMode renderMode { get; set; }
        /// <summary>
        /// Not read here: Prepare always decodes url, whereas Unity plays its clip when source is
        /// VideoClip.
        /// </summary>
        public VideoSource source { get; set; }
        public string url { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        // The prepared frame, as a RenderTexture (as the engine gives it in API-only mode).
        public Texture texture { get; private set; }

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public void Prepare()
        {
            if (decoder != null || texture != null)
            {
                return;
            }
            SynchronizationContext main = SynchronizationContext.Current;
            var start = new ProcessStartInfo(FfmpegPath()) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { "-nostdin", "-v", "error", "-i", url, "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "-" })
            {
                start.ArgumentList.Add(arg);
            }
            try
            {
                decoder = Process.Start(start);
            }
            catch (Exception e)
            {
                main.Post(_ => Prepared(null, $"Cannot start the video decoder: {e.Message}"), null);
                return;
            }
            Process process = decoder;
            Task.Run(async () =>
            {
                using var png = new MemoryStream();
                Task copy = process.StandardOutput.BaseStream.CopyToAsync(png);
                string error = await process.StandardError.ReadToEndAsync();
                await copy;
                await process.WaitForExitAsync();
                main.Post(_ => Prepared(png.ToArray(), process.ExitCode == 0 ? null : error.Trim()), null);
            });
        }

        public void Play()
        {
            playing = true;
            if (texture == null)
            {
                Prepare();
            }
            else if (sendFrameReadyEvents)
            {
                // Only one frame is ever decoded, so playing raises frameReady once, with index 0;
                // Unity advances through the video and raises it for each new frame.
                SynchronizationContext.Current.Post(_ => { if (this != null) frameReady?.Invoke(this, 0); }, null);
            }
        }

        private void Prepared(byte[] png, string error)
        {
            decoder = null;
            if (this == null)
            {
                return;
            }
            var frame = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (error != null || !frame.LoadImage(png))
            {
                errorReceived?.Invoke(this, $"Cannot read {url}: {error ?? "no frame"}");
                return;
            }
            var rendered = new RenderTexture(new RenderTextureDescriptor(frame.width, frame.height, GraphicsFormat.R8G8B8A8_UNorm, GraphicsFormat.None, 1));
            frame.data.CopyTo(rendered.pixels, 0);
            texture = rendered;
            prepareCompleted?.Invoke(this);
            if (playing)
            {
                Play();
            }
        }

        private void OnDestroy()
        {
            try
            {
                decoder?.Kill();
            }
            catch (InvalidOperationException)
            {
                // It has ended already.
            }
        }

        // The npm package's binary for this machine, in the node_modules of a folder above the program.
        private static string FfmpegPath()
        {
            string platform = (OperatingSystem.IsMacOS() ? "darwin-" : "linux-") + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                string path = Path.Combine(folder.FullName, "node_modules", "@ffmpeg-installer", platform, "ffmpeg");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return "ffmpeg";
        }
    }
}
