using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

/// <summary>
/// Provides utility methods for unsafe memory operations and type conversions used in audio and data handling.
/// </summary>
/// <remarks>
/// This static class includes high-performance methods for converting between different audio sample formats (such as PCM16 and float),
/// as well as for copying and converting memory between managed arrays, native arrays, and unmanaged pointers.
/// Most methods in this class are unsafe and intended for advanced scenarios where direct memory access is required for performance optimization.
/// <para>
/// <b>Warning:</b> Incorrect usage of these methods can lead to undefined behavior, memory corruption, or application crashes.
/// Use only if you are familiar with unsafe code and Unity's memory management.
/// </para>
/// <para>
/// This class is especially useful for audio processing and interoperation with native libraries.
/// </para>
/// </remarks>

namespace EvnoTro
{
    /// More safe and performance utility class for unsafe operations and type conversions.
    public static class FMCoreTools
    {
        /// <summary>
        /// Converts a byte array (Int16 format) to a float array normalized between -1.0f and 1.0f.
        /// </summary>
        /// <param name="byteArray">The input byte array containing Int16 values.</param>
        /// <returns>A float array with normalized values.</returns>
        public static unsafe float[] Int16ToNormalizedFloatArray(byte[] byteArray)
        {
            // Integer division drops an odd final byte. An empty or one-byte array gives an empty
            // result, and a null array throws at this line.
            int sampleCount = byteArray.Length / 2;
            float[] floatArray = new float[sampleCount];

            fixed (byte* pByteArray = byteArray)
            {
                // Samples are read in the machine's native byte order, so little-endian PCM16 data
                // is only read correctly on little-endian hardware.
                short* pShortArray = (short*)pByteArray;
                for (int i = 0; i < sampleCount; i++)
                {
                    // Divides by 32767, so -32768 maps to about -1.00003, just below -1. An odd
                    // trailing byte is silently ignored because sampleCount rounds down.
                    floatArray[i] = pShortArray[i] / 32767f;
                }
            }

            return floatArray;
        }
        /// <summary>
        /// Converts PCM16 (16-bit integer audio) to PCMFloat (32-bit floating-point audio) without modifying sample rate.
        /// </summary>
        /// <param name="pcm16Bytes">Byte array containing PCM16 samples.</param>
        /// <returns>Byte array containing PCMFloat samples.</returns>
        public static unsafe byte[] ConvertPCM16ToPCMFloat(byte[] pcm16Bytes)
        {
            if (pcm16Bytes == null)
            {
                throw new ArgumentNullException(nameof(pcm16Bytes));
            }

            if (pcm16Bytes.Length % 2 != 0)
            {
                throw new ArgumentException("PCM16 byte array length must be even.");
            }

            int sampleCount = pcm16Bytes.Length / 2;
            // Each 2-byte sample becomes 4 bytes, so the output is exactly twice the input length.
            // For example, 6 input bytes give 3 samples and 12 output bytes.
            byte[] floatBytes = new byte[sampleCount * 4]; // 1 sample = 4 bytes (float)

            fixed (byte* srcPtr = pcm16Bytes)
            fixed (byte* dstPtr = floatBytes)
            {
                // The same native-endianness rule applies here for reading and for the float bytes
                // written to dst.
                short* src = (short*)srcPtr; // PCM16 소스 읽기용
                float* dst = (float*)dstPtr; // PCMFloat 저장 버퍼

                for (int i = 0; i < sampleCount; i++)
                {
                    // Divides by 32768, so the result lies in [-1, 32767/32768]. This scale
                    // differs from Int16ToNormalizedFloatArray, so the same input gives slightly
                    // different floats in the two methods.
                    dst[i] = src[i] / 32768f; // Int16 → Float 변환
                }
            }
            return floatBytes;
        }
        /// <summary>
        /// Converts a byte array (Float format) to a Span<float>.
        /// </summary>
        public static Span<float> ToFloatSpan(byte[] byteArray)
        {
            // Only whole floats are allowed, so the cast below never drops trailing bytes. The
            // span aliases byteArray, so writing through it changes the array, and the array must
            // stay alive while the span is in use.
            if (byteArray.Length % 4 != 0)
                throw new ArgumentException("The length of the byte array must be a multiple of 4.");

            return MemoryMarshal.Cast<byte, float>(byteArray);
        }
        /// <summary>
        /// Copies a NativeArray<byte> into a provided byte[] reference buffer using UnsafeUtility.MemCpy.
        /// </summary>
        /// <param name="nativeArray">Source NativeArray.</param>
        /// <param name="referenceByteArray">Destination byte array (resized if needed)</param>
        public static unsafe void NativeArrayCopyToUnsafeUtility(NativeArray<byte> nativeArray, ref byte[] referenceByteArray)
        {
            // The buffer is reused only when its length matches exactly. Otherwise a new array
            // replaces the caller's reference, so callers must read the ref value after the call.
            if (referenceByteArray == null || referenceByteArray.Length != nativeArray.Length)
            {
                referenceByteArray = new byte[nativeArray.Length];
            }

            // Unlike NativeArrayCopyTo, this method has no IsCreated check. A zero-length source
            // gives a zero-byte copy into the zero-length array.
            void* srcPtr = NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray);
            fixed (byte* dstPtr = referenceByteArray)
            {
                UnsafeUtility.MemCpy(dstPtr, srcPtr, nativeArray.Length);
            }
        }
        /// <summary>
        /// Copies a NativeArray<byte> into a provided byte[] reference buffer using Buffer.MemoryCopy.
        /// </summary>
        /// <param name="nativeArray">Source NativeArray.</param>
        /// <param name="referenceByteArray">Destination byte array (resized if needed)</param>
        public static unsafe void NativeArrayCopyTo(NativeArray<byte> nativeArray, ref byte[] referenceByteArray)
        {
            if (!nativeArray.IsCreated)
                throw new InvalidOperationException("The NativeArray is not initialized.");
            // Empty arrays are rejected here, while NativeArrayCopyToUnsafeUtility accepts them.
            if (nativeArray.Length <= 0)
                throw new ArgumentOutOfRangeException(nameof(nativeArray), "NativeArray length must be greater than zero.");

            if (referenceByteArray == null || referenceByteArray.Length != nativeArray.Length)
            {
                referenceByteArray = new byte[nativeArray.Length];
            }

            void* srcPtr = NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray);
            fixed (byte* dstPtr = referenceByteArray)
            {
                // The destination capacity equals nativeArray.Length after the resize above, so
                // MemoryCopy never throws for overflow here.
                Buffer.MemoryCopy(srcPtr, dstPtr, referenceByteArray.Length, nativeArray.Length);
            }
        }
        /// <summary>
        /// Creates a proxy NativeArray<byte> referencing existing memory from an unmanaged pointer.
        /// </summary>
        /// <param name="sourcePtr">Source unmanaged memory pointer.</param>
        /// <param name="length">Number of elements</param>
        /// <param name="allocator">Allocation type (typically Allocator.None for temporary proxy).</param>
        /// <returns>NativeArray proxy referencing the unmanaged memory.</returns>
        public static unsafe NativeArray<byte> ConvertToNativeArray(IntPtr sourcePtr, int length, Allocator allocator)
        {
            // With Allocator.None the result shares the memory at sourcePtr. The caller must keep
            // that memory valid for as long as the array is used, and must not Dispose the array
            // to free it.
            if (allocator == Allocator.None)
            {
                // Temporary proxy without allocating new memory
                NativeArray<byte> proxy = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>((void*)sourcePtr, length, Allocator.None);
#if ENABLE_UNITY_COLLECTIONS_CHECKS
                // With the collection safety checks on (as in the editor), an array without a
                // safety handle throws on every access.
                NativeArrayUnsafeUtility.SetAtomicSafetyHandle(ref proxy, AtomicSafetyHandle.Create());
#endif
                return proxy;
            }

            // Every other allocator gets its own copy, which the caller owns and must Dispose with
            // the same allocator. The source may be freed after this returns.
            byte* srcPtr = (byte*)sourcePtr;
            // The array is zero-filled first and then fully overwritten by the copy.
            NativeArray<byte> nativeArray = new NativeArray<byte>(length, allocator);

            UnsafeUtility.MemCpy(NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray), srcPtr, length);

            return nativeArray;
        }
        /// <summary>
        /// Copies a byte array from a pointer into a newly allocated NativeArray<byte> using UnsafeUtility.MemCpy
        /// </summary>
        /// <param name="sourcePtr">unmanaged pointer</param>
        /// <param name="length">Size of length you want to copy</param>
        /// <returns></returns>
        public static unsafe NativeArray<byte> CopyToNativeArrayUnsafeUtility(IntPtr sourcePtr, int length)
        {
            // Persistent memory stays allocated until the caller Disposes the array.
            // UninitializedMemory skips zeroing because every byte is overwritten on the next
            // line.
            NativeArray<byte> nativeArray = new NativeArray<byte>(length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            UnsafeUtility.MemCpy(NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray), (void*)sourcePtr, length);

            return nativeArray;
        }
        /// <summary>
        /// Copies byte array from a pointer into a newly allocated NativeArray<byte> using Buffer.MemoryCopy
        /// </summary>
        /// <param name="sourcePtr">unmanaged pointer</param>
        /// <param name="length">Size of length you want to copy</param>
        /// <returns></returns>
        public static unsafe NativeArray<byte> CopyToNativeArray(IntPtr sourcePtr, int length)
        {
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be greater than zero.");

            if (sourcePtr == IntPtr.Zero)
                throw new ArgumentNullException(nameof(sourcePtr), "Source pointer cannot be null.");

            // The checks above run before allocation, so invalid input throws without leaking a
            // Persistent array.
            NativeArray<byte> nativeArray = new NativeArray<byte>(length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            void* dstPtr = NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray);
            Buffer.MemoryCopy((void*)sourcePtr, dstPtr, length, length);

            return nativeArray;
        }
        /// <summary>
        /// Copies a block of unmanaged memory from the specified source pointer to a newly allocated unmanaged buffer of
        /// the specified length.
        /// </summary>
        /// <remarks>The caller is responsible for releasing the memory allocated by this method using
        /// Marshal.FreeHGlobal to avoid memory leaks.</remarks>
        /// <param name="sourcePtr">The pointer to the source unmanaged memory from which bytes will be copied. Must not be IntPtr.Zero.</param>
        /// <param name="length">The number of bytes to copy from the source pointer. Must be greater than zero.</param>
        /// <returns>An IntPtr representing the address of the newly allocated unmanaged buffer containing the copied bytes.</returns>
        /// <exception cref="ArgumentException">Thrown if sourcePtr is IntPtr.Zero or if length is not greater than zero.</exception>
        public static unsafe IntPtr CopyToIntPtr(IntPtr sourcePtr, int length)
        {
            if (sourcePtr == IntPtr.Zero || length <= 0)
            {
                throw new ArgumentException("Invalid source pointer or size.");
            }

            // The buffer is owned by the caller and must be released with Marshal.FreeHGlobal.
            IntPtr destination = Marshal.AllocHGlobal(length);
            Buffer.MemoryCopy((void*)sourcePtr, (void*)destination, length, length);

            return destination;
        }
        /// <summary>
        /// Copies data from a source memory pointer to a specified destination and returns the destination pointer.
        /// </summary>
        /// <remarks>Use this method for low-level memory operations, such as interoperating with native
        /// code. The caller is responsible for ensuring that both source and destination pointers are valid and that
        /// the memory regions do not overlap unless explicitly intended.</remarks>
        /// <param name="sourcePtr">The pointer to the source memory from which data will be copied. Must not be IntPtr.Zero and must be valid
        /// for reading the specified length.</param>
        /// <param name="length">The number of bytes to copy from the source memory. Must be greater than zero.</param>
        /// <param name="destination">The pointer to the destination memory where data will be copied. If this is IntPtr.Zero, a new memory
        /// block will be allocated and used as the destination.</param>
        /// <returns>An IntPtr representing the destination memory pointer containing the copied data.</returns>
        /// <exception cref="ArgumentException">Thrown if sourcePtr is IntPtr.Zero or if length is less than or equal to zero.</exception>
        public static unsafe IntPtr CopyToIntPtr(IntPtr sourcePtr, int length, IntPtr destination)
        {
            if (sourcePtr == IntPtr.Zero || length <= 0)
            {
                throw new ArgumentException("Invalid source pointer or size.");
            }

            // Only a zero destination causes allocation, and only then does the caller own the new
            // block. A non-zero destination must already hold at least length bytes, since the
            // capacity passed to MemoryCopy is length and cannot guard the copy.
            if (destination == IntPtr.Zero)
            {
                destination = Marshal.AllocHGlobal(length);
            }

            Buffer.MemoryCopy((void*)sourcePtr, (void*)destination, length, length);

            return destination;
        }
        /// <summary>
        /// Convert a sbyte[] to an IntPtr by copying the data into unmanaged memory.
        /// </summary>
        public static unsafe IntPtr ConvertToIntPtr(sbyte[] source)
        {
            // Null gives IntPtr.Zero without allocating. An empty array still allocates a block,
            // which must be freed.
            if (source == null) return IntPtr.Zero;

            IntPtr intPtr = Marshal.AllocHGlobal(source.Length);
            fixed (sbyte* pSource = source)
            {
                byte* pDestination = (byte*)intPtr.ToPointer();
                // sbyte and byte share a size and bit patterns, so this is a plain byte copy.
                Buffer.MemoryCopy(pSource, pDestination, source.Length, source.Length);
            }
            return intPtr;
        }
        /// <summary>
        /// Converts a sbyte array into an unmanaged memory pointer, allocating new memory if necessary.
        /// </summary>
        /// <remarks>If a valid destination pointer is provided, the method copies the contents of the
        /// array to the specified memory location. If the destination is IntPtr.Zero, new unmanaged memory is
        /// allocated and the contents are copied there. The caller is responsible for freeing any allocated memory
        /// using Marshal.FreeHGlobal when it is no longer needed.</remarks>
        /// <param name="source">The source array of signed bytes to be copied to unmanaged memory. If null, the method returns IntPtr.Zero.</param>
        /// <param name="destination">A pointer to the destination unmanaged memory block. If IntPtr.Zero, a new block is allocated.</param>
        /// <returns>An IntPtr representing the address of the unmanaged memory containing the converted array. Returns IntPtr.Zero if source is null.</returns>
        public static unsafe IntPtr ConvertToIntPtr(sbyte[] source, IntPtr destination)
        {
            if (source == null) return IntPtr.Zero;

            // A caller-supplied destination must hold at least source.Length bytes. No size is
            // checked here.
            if (destination == IntPtr.Zero)
            {
                destination = Marshal.AllocHGlobal(source.Length);
            }

            fixed (sbyte* pSource = source)
            {
                byte* pDestination = (byte*)destination.ToPointer();
                Buffer.MemoryCopy(pSource, pDestination, source.Length, source.Length);
            }
            return destination;
        }
        /// <summary>
        /// Converts a byte array to an unmanaged memory pointer by copying the array's contents into a newly
        /// allocated buffer.
        /// </summary>
        /// <remarks>The returned pointer references unmanaged memory that must be explicitly freed by the
        /// caller using Marshal.FreeHGlobal when no longer needed. This method is useful for interoperability with
        /// native code or P/Invoke scenarios where managed arrays must be passed as unmanaged memory.</remarks>
        /// <param name="source">The source byte array to be copied into unmanaged memory. If null, the method returns IntPtr.Zero.</param>
        /// <returns>An IntPtr representing the address of the unmanaged memory containing a copy of the input array. Returns
        /// IntPtr.Zero if the input array is null.</returns>
        public static unsafe IntPtr ConvertToIntPtr(byte[] source)
        {
            // Null gives IntPtr.Zero. Any non-zero result is a new block that the caller frees
            // with Marshal.FreeHGlobal.
            if (source == null) return IntPtr.Zero;
            IntPtr intPtr = Marshal.AllocHGlobal(source.Length);
            fixed (byte* pSource = source)
            {
                byte* pDestination = (byte*)intPtr.ToPointer();
                Buffer.MemoryCopy(pSource, pDestination, source.Length, source.Length);
            }
            return intPtr;
        }
        /// <summary>
        /// Converts a byte array to an unmanaged memory pointer by copying the array's contents to a specified
        /// destination or newly allocated memory.
        /// </summary>
        /// <remarks>If the destination is IntPtr.Zero, new unmanaged memory is allocated and the array's
        /// contents are copied there. The caller is responsible for freeing any allocated memory using
        /// Marshal.FreeHGlobal when it is no longer needed. This method is typically used for interoperability with
        /// native code or P/Invoke scenarios.</remarks>
        /// <param name="source">The source byte array to be copied to unmanaged memory. If null, the method returns IntPtr.Zero.</param>
        /// <param name="destination">An IntPtr specifying the destination address for the copied data. If IntPtr.Zero, new unmanaged memory is
        /// allocated.</param>
        /// <returns>An IntPtr representing the address of the unmanaged memory containing the copied data. Returns IntPtr.Zero if
        /// the source array is null.</returns>
        public static unsafe IntPtr ConvertToIntPtr(this byte[] source, IntPtr destination)
        {
            if (source == null) return IntPtr.Zero;

            // As with the sbyte overload, a non-zero destination is trusted to be large enough and
            // is not freed or reallocated here.
            if (destination == IntPtr.Zero)
            {
                destination = Marshal.AllocHGlobal(source.Length);
            }

            fixed (byte* pSource = source)
            {
                byte* pDestination = (byte*)destination.ToPointer();
                Buffer.MemoryCopy(pSource, pDestination, source.Length, source.Length);
            }
            return destination;
        }
        /// <summary>
        /// Converts a byte array to an array of signed bytes with the same bit patterns.
        /// </summary>
        /// <remarks>The returned array is a new copy of the input data; modifications to it do not
        /// affect the input array.</remarks>
        /// <param name="byteArray">The byte array to convert to a signed byte array. If null, the method returns null.</param>
        /// <returns>An array of signed bytes representing the same data as the input byte array, or null if the input is null.</returns>
        public static unsafe sbyte[] ConvertToSByteArray(byte[] byteArray)
        {
            if (byteArray == null)
                return null;

            fixed (byte* pByteArray = byteArray)
            {
                // ToArray copies the data before the fixed block ends, so the result does not
                // depend on the input staying pinned.
                return new Span<sbyte>(pByteArray, byteArray.Length).ToArray();
            }
        }
        /// <summary>
        /// Converts a signed byte array to a byte array by copying its contents.
        /// </summary>
        /// <remarks>The conversion uses unsafe code and low-level memory operations to efficiently copy
        /// the data. The method is suitable for scenarios where high performance is required, such as interop with
        /// unmanaged code.</remarks>
        /// <param name="sbyteArray">The array of signed bytes to convert. Each element's bits are preserved in the resulting byte array.</param>
        /// <returns>A new byte array containing the same bit patterns as the input signed byte array. If sbyteArray is null,
        /// the method returns null.</returns>
        public static unsafe byte[] ConvertToByteArray(sbyte[] sbyteArray)
        {
            if (sbyteArray == null)
                return null;

            fixed (sbyte* pSbyteArray = sbyteArray)
            {
                // The bit patterns are kept. For example, sbyte -1 becomes byte 255, and ToArray
                // returns an independent copy.
                return new Span<byte>(pSbyteArray, sbyteArray.Length).ToArray();
            }
        }
        /// <summary>
        /// Copies length bytes from unmanaged memory into a new byte array.
        /// </summary>
        /// <param name="source">The unmanaged memory to read; it stays owned by the caller.</param>
        /// <param name="length">The number of bytes to copy.</param>
        public static byte[] ConvertToByteArray(this IntPtr source, int length)
        {
            byte[] byteArray = new byte[length];
            Marshal.Copy(source, byteArray, 0, length);
            return byteArray;
        }
        /// <summary>
        /// Loads length bytes from unmanaged memory into the texture and uploads it.
        /// </summary>
        public static void LoadRawTextureData(IntPtr sourcePtr, int length, ref Texture2D texture, bool updateMipmaps)
        {
            texture.LoadRawTextureData(sourcePtr, length);
            texture.Apply(updateMipmaps);
        }
        /// <summary>
        /// Loads the bytes of a NativeArray into the texture and uploads it.
        /// </summary>
        public static void LoadRawTextureData(NativeArray<byte> nativeArray, ref Texture2D texture, bool updateMipmaps)
        {
            texture.LoadRawTextureData(nativeArray);
            texture.Apply(updateMipmaps);
        }
        /// <summary>
        /// Milliseconds from startTickCount to currentTickCount, two Environment.TickCount
        /// readings. The subtraction wraps with the counter, so a reading taken after the counter
        /// passed int.MaxValue still gives the elapsed time.
        /// </summary>
        public static int EnvironmentTickCountDelta(int currentTickCount, int startTickCount)
        {
            return unchecked(currentTickCount - startTickCount);
        }
        /// <summary>
        /// Unmanaged memory for the native libraries; what AllocHGlobal gives is released with
        /// FreeHGlobal.
        /// </summary>
        public static class FMMarshal
        {
            public static IntPtr AllocHGlobal(int length)
            {
                return Marshal.AllocHGlobal(length);
            }
            public static void FreeHGlobal(IntPtr pointer)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
        /// <summary>
        /// Awaitable waits for the async encode and decode loops.
        /// </summary>
        public static class AsyncTask
        {
            public static Task Delay(int milliseconds)
            {
                return Task.Delay(milliseconds);
            }
            public static async Task Yield()
            {
                await Task.Yield();
            }
        }
    }
}
