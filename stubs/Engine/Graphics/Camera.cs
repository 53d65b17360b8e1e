// Stand-in for the Unity engine: Camera, GL and ComputeBuffer (nothing is drawn; the GPU is pretended).
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPostRender;

        private static readonly List<Camera> s_Cameras = new List<Camera>();

        public Camera()
        {
            s_Cameras.Add(this);
        }

        public RenderTexture targetTexture { get; set; }

        // The enabled cameras on active objects: the ones a rendered frame renders.
        public static Camera[] allCameras
        {
            get
            {
                s_Cameras.RemoveAll(c => c == null);
                return s_Cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
            }
        }

        // Draws nothing; only tells the listeners that this camera has rendered.
        public void Render()
        {
            onPostRender?.Invoke(this);
        }
    }

    public static class GL
    {
        public static void Flush()
        {
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        // Stand-in switch: while set, creating a buffer fails as it does when the GPU is lost.
        public static bool StandInFail;

        private static long s_NextHandle = 0x10000;
        private IntPtr m_Handle;

        public ComputeBuffer(int count, int stride)
        {
            if (StandInFail)
                throw new InvalidOperationException("ComputeBuffer: the graphics device is not available.");
            if (count <= 0 || stride <= 0)
                throw new ArgumentException("ComputeBuffer count and stride must be greater than zero.");
            m_Handle = new IntPtr(Interlocked.Add(ref s_NextHandle, 16));
        }

        public IntPtr GetNativeBufferPtr() => m_Handle;

        public void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
