// Stand-in for Unity.Collections: NativeArray<T>, kept in a managed byte array that a texture may share.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private byte[] m_Buffer;
        private int m_Length;

        /// <summary>
        /// The allocator is ignored here, while Unity throws for Invalid and None.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            m_Buffer = new byte[length * Unsafe.SizeOf<T>()];
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = MemoryMarshal.AsBytes(array.AsSpan()).ToArray();
            m_Length = array.Length;
        }

        // A view on existing memory: writes go to the buffer's owner.
        internal NativeArray(byte[] buffer)
        {
            m_Buffer = buffer;
            m_Length = buffer.Length / Unsafe.SizeOf<T>();
        }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => AsSpan()[index];
            set => AsSpan()[index] = value;
        }

        private Span<T> AsSpan()
        {
            if (m_Buffer == null)
                throw new ObjectDisposedException("The NativeArray has been deallocated.");
            return MemoryMarshal.Cast<byte, T>(m_Buffer.AsSpan()).Slice(0, m_Length);
        }

        public T[] ToArray() => AsSpan().ToArray();

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length)
                throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(AsSpan());
        }

        /// <summary>
        /// Only this copy drops its buffer here, while in Unity disposing frees the memory shared
        /// by every copy.
        /// </summary>
        public void Dispose()
        {
            m_Buffer = null;
        }

        public ReadOnly AsReadOnly() => new ReadOnly(m_Buffer, m_Length);

        public static implicit operator Span<T>(in NativeArray<T> source) => source.AsSpan();

        public struct ReadOnly
        {
            private readonly byte[] m_Buffer;
            private readonly int m_Length;

            internal ReadOnly(byte[] buffer, int length)
            {
                m_Buffer = buffer;
                m_Length = length;
            }

            public int Length => m_Length;
            public bool IsCreated => m_Buffer != null;
            public T this[int index] => AsReadOnlySpan()[index];

            public ReadOnlySpan<T> AsReadOnlySpan()
            {
                if (m_Buffer == null)
                    throw new ObjectDisposedException("The NativeArray has been deallocated.");
                return MemoryMarshal.Cast<byte, T>(m_Buffer.AsSpan()).Slice(0, m_Length);
            }

            public T[] ToArray() => AsReadOnlySpan().ToArray();
        }
    }
}
