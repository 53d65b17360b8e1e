// Stand-in for the Unity engine: Texture, Texture2D (a real RGBA32 pixel buffer), Sprite and RenderTexture.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public virtual bool isReadable => true;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Rows run bottom-up, as in Unity: row 0 of the buffer is the bottom of the image.
    public sealed class Texture2D : Texture
    {
        private byte[] m_Data;
        private bool m_MipChain;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (textureFormat != TextureFormat.RGBA32)
                throw new ArgumentException($"Texture format {textureFormat} is not supported by the stand-in");
            if (width < 0 || height < 0)
                throw new ArgumentException($"Texture2D size {width}x{height} is invalid");
            format = textureFormat;
            m_MipChain = mipChain;
            Resize(width, height);
        }

        public TextureFormat format { get; }
        public override bool isReadable => m_Readable;

        // The pixel bytes, RGBA32, bottom row first.
        internal byte[] data => m_Data;

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_Data = new byte[newWidth * newHeight * 4];
            mipmapCount = m_MipChain ? (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(newWidth, newHeight)))) + 1 : 1;
        }

        private void CheckReadable()
        {
            if (!m_Readable)
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            return true;
        }

        /// <summary>
        /// Only the readable flag changes here, while Unity's Apply also uploads the pixels to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable)
                m_Readable = false;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return MemoryMarshal.Cast<byte, Color32>(m_Data).ToArray();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("Array size must be at least width*height");
            MemoryMarshal.AsBytes(colors.AsSpan()).CopyTo(m_Data);
        }

        // A view on the texture's own memory: writes through it change the texture.
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            if (mipLevel != 0)
                throw new ArgumentException("The stand-in keeps mip level 0 only");
            return new NativeArray<T>(m_Data);
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            // Only mip level 0 is counted here, while Unity asks for data for every level of a mip
            // chain.
            if (data == IntPtr.Zero || size < m_Data.Length)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Marshal.Copy(data, m_Data, 0, m_Data.Length);
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes((Span<T>)data);
            // Only mip level 0 is counted here, while Unity asks for data for every level of a mip
            // chain.
            if (bytes.Length < m_Data.Length)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            bytes.Slice(0, m_Data.Length).CopyTo(m_Data);
        }

        // Copies a block of RenderTexture.active's pixels to (destX, destY) in this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int row = 0; row < (int)source.height; row++)
            {
                Buffer.BlockCopy(active.pixels, (((int)source.y + row) * active.width + (int)source.x) * 4, m_Data, ((destY + row) * width + destX) * 4, (int)source.width * 4);
            }
        }

        internal void MarkNonReadable()
        {
            m_Readable = false;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = rect.size * pivot,
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthStencilFormat = depthStencilFormat;
            this.mipCount = mipCount;
        }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int mipCount { get; set; }
    }

    // Nothing is drawn into it but a video frame (Video/VideoPlayer.cs); its pixels are otherwise transparent black.
    public class RenderTexture : Texture
    {
        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0)
                throw new ArgumentException("RenderTextureDesc width and height must be greater than zero.");
            descriptor = desc;
            width = desc.width;
            height = desc.height;
            pixels = new byte[desc.width * desc.height * 4];
        }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor { get; }

        internal byte[] pixels { get; private set; }

        /// <summary>
        /// The pixels stay here, while in Unity Release frees the texture's memory and its contents
        /// are lost.
        /// </summary>
        public void Release()
        {
        }
    }
}
