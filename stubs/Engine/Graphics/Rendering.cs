// Stand-in for the Unity engine: UnityEngine.Rendering (GPU readback, on-demand rendering) and GraphicsFormat.
using System;
using Unity.Collections;
using UnityEngine;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8,
        B8G8R8A8_SRGB = 58,
        B8G8R8A8_UNorm = 62,
        S8_UInt = 95,
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data)
        {
            m_Data = data;
        }

        public bool done => true;
        public bool hasError => m_Data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_Data == null)
                throw new InvalidOperationException("Cannot access the data as the readback failed.");
            return new NativeArray<T>(m_Data);
        }
    }

    public static class AsyncGPUReadback
    {
        // Reads the texture's pixels back at once and calls the callback before returning.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            byte[] data = null;
            // Other mip levels or formats give a failed request here, while Unity reads them back.
            if (mipIndex == 0 && dstFormat == TextureFormat.RGBA32)
            {
                if (src is RenderTexture rt && rt != null)
                    data = (byte[])rt.pixels.Clone();
                else if (src is Texture2D tex && tex != null)
                    data = (byte[])tex.data.Clone();
            }
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest(data);
            callback?.Invoke(request);
            return request;
        }
    }

    public static class OnDemandRendering
    {
        private static int s_RenderFrameInterval = 1;

        public static int renderFrameInterval
        {
            get => s_RenderFrameInterval;
            set => s_RenderFrameInterval = Math.Max(1, value);
        }

        public static bool willCurrentFrameRender => Time.frameCount % s_RenderFrameInterval == 0;
    }
}
