// Stand-in for Unity.Collections (not Unity): a NativeArray that owns unmanaged memory or views
// memory that something else owns, and the unsafe helpers that EvnoTro calls.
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

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal void* buffer;
        internal int length;
        internal Allocator allocator;

        /// <summary>
        /// Any allocator is accepted here; Unity throws an ArgumentException when asked to allocate
        /// with Allocator.Invalid or Allocator.None.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            long size = (long)length * sizeof(T);
            buffer = (void*)Marshal.AllocHGlobal((IntPtr)Math.Max(size, 1));
            if (options == NativeArrayOptions.ClearMemory) Unsafe.InitBlockUnaligned(buffer, 0, (uint)size);
            this.length = length;
            this.allocator = allocator;
        }

        public bool IsCreated => buffer != null;
        public int Length => length;

        public T this[int index]
        {
            get { CheckIndex(index); return ((T*)buffer)[index]; }
            set { CheckIndex(index); ((T*)buffer)[index] = value; }
        }

        void CheckIndex(int index)
        {
            if (buffer == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException();
        }

        public T[] ToArray()
        {
            return new Span<T>(buffer, length).ToArray();
        }

        /// <summary>Frees memory that this array allocated; a view only lets go of it.</summary>
        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("NativeArray");
            if (allocator > Allocator.None) Marshal.FreeHGlobal((IntPtr)buffer);
            buffer = null;
            length = 0;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(NativeArray<T> nativeArray) where T : unmanaged
        {
            return nativeArray.buffer;
        }

        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : unmanaged
        {
            return new NativeArray<T> { buffer = dataPointer, length = length, allocator = allocator };
        }
    }

    public static unsafe class UnsafeUtility
    {
        public static void MemCpy(void* destination, void* source, long size)
        {
            Buffer.MemoryCopy(source, destination, size, size);
        }
    }
}
