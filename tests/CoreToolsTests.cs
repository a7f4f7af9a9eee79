/*
 * Exercises FMCoreTools conversions between PCM16 and float, byte arrays and float spans,
 * unmanaged pointers, NativeArrays, and signed and unsigned bytes. Unmanaged blocks from
 * ConvertToIntPtr or CopyToIntPtr are freed with Marshal.FreeHGlobal, and NativeArrays that hold
 * copies are disposed.
 */
using System;
using System.Runtime.InteropServices;
using EvnoTro;
using Unity.Collections;
using Xunit;

public class CoreToolsTests
{
    static byte[] Pcm16(params short[] samples)
    {
        // Buffer.BlockCopy keeps host byte order, so on a little-endian machine 16384 becomes the
        // bytes 0, 64.
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public void Pcm16ConvertsToFloatBothWays()
    {
        byte[] pcm = Pcm16(short.MinValue, 16384, short.MaxValue);

        float[] normalized = FMCoreTools.Int16ToNormalizedFloatArray(pcm);
        // This conversion divides by 32767, so MaxValue gives exactly 1 and MinValue a little
        // under -1. The bytes {0, 64, 7} hold one whole sample, 16384.
        Assert.Equal(new[] { -32768f / 32767f, 16384f / 32767f, 1f }, normalized);
        // An odd trailing byte is dropped.
        Assert.Single(FMCoreTools.Int16ToNormalizedFloatArray(new byte[] { 0, 64, 7 }));

        byte[] floatBytes = FMCoreTools.ConvertPCM16ToPCMFloat(pcm);
        // This conversion divides by 32768 instead: MinValue maps to -1, 16384 to 0.5 and MaxValue
        // to 32767/32768. Each 2-byte sample becomes 4 bytes, so the output is twice as long.
        Assert.Equal(pcm.Length * 2, floatBytes.Length);
        Assert.Equal(new[] { -1f, 0.5f, 32767f / 32768f }, FMCoreTools.ToFloatSpan(floatBytes).ToArray());

        Assert.Throws<ArgumentNullException>(() => FMCoreTools.ConvertPCM16ToPCMFloat(null));
        Assert.Throws<ArgumentException>(() => FMCoreTools.ConvertPCM16ToPCMFloat(new byte[3]));
    }

    [Fact]
    public void ToFloatSpanAliasesTheArrayAndRejectsPartialFloats()
    {
        var bytes = new byte[8];
        // The span aliases the array, so writing float index 1 changes bytes 4 to 7. A length that
        // is not a multiple of 4 throws.
        FMCoreTools.ToFloatSpan(bytes)[1] = 2.5f;
        Assert.Equal(2.5f, BitConverter.ToSingle(bytes, 4));
        Assert.Throws<ArgumentException>(() => FMCoreTools.ToFloatSpan(new byte[6]));
    }

    [Fact]
    public void NativeArrayCopiesResizeTheTargetAndRejectNotCreatedOrEmpty()
    {
        IntPtr source = FMCoreTools.ConvertToIntPtr(new byte[] { 1, 2, 3 });
        NativeArray<byte> native = FMCoreTools.CopyToNativeArray(source, 3);
        try
        {
            byte[] target = new byte[1];
            // The length-1 target is replaced by a 3-byte array, and the unsafe-utility variant
            // also fills a null target.
            FMCoreTools.NativeArrayCopyTo(native, ref target);
            Assert.Equal(new byte[] { 1, 2, 3 }, target);

            byte[] unsafeTarget = null;
            FMCoreTools.NativeArrayCopyToUnsafeUtility(native, ref unsafeTarget);
            Assert.Equal(new byte[] { 1, 2, 3 }, unsafeTarget);
        }
        finally
        {
            native.Dispose();
            Marshal.FreeHGlobal(source);
        }

        byte[] any = null;
        // A default NativeArray throws. An empty one throws out of range here but gives an empty
        // array from the unsafe-utility variant.
        Assert.Throws<InvalidOperationException>(() => FMCoreTools.NativeArrayCopyTo(default, ref any));
        var empty = new NativeArray<byte>(0, Allocator.Persistent);
        Assert.Throws<ArgumentOutOfRangeException>(() => FMCoreTools.NativeArrayCopyTo(empty, ref any));
        FMCoreTools.NativeArrayCopyToUnsafeUtility(empty, ref any);
        Assert.Empty(any);
        empty.Dispose();
    }

    [Fact]
    public void NativeArrayFromPointerSharesOrCopiesByAllocator()
    {
        IntPtr source = FMCoreTools.ConvertToIntPtr(new byte[] { 5, 6 });
        // Allocator.None wraps the source memory, so the later write of 9 shows through it. The
        // Persistent copy and the unsafe-utility copy keep 5.
        NativeArray<byte> view = FMCoreTools.ConvertToNativeArray(source, 2, Allocator.None);
        NativeArray<byte> copy = FMCoreTools.ConvertToNativeArray(source, 2, Allocator.Persistent);
        NativeArray<byte> unsafeCopy = FMCoreTools.CopyToNativeArrayUnsafeUtility(source, 2);
        Marshal.WriteByte(source, 0, 9);

        Assert.Equal(9, view[0]);
        Assert.Equal(5, copy[0]);
        Assert.Equal(new byte[] { 5, 6 }, unsafeCopy.ToArray());
        copy.Dispose();
        unsafeCopy.Dispose();
        Marshal.FreeHGlobal(source);

        // Length 0 throws out of range even with a non-zero pointer, and a zero pointer with
        // length 4 throws ArgumentNullException.
        Assert.Throws<ArgumentOutOfRangeException>(() => FMCoreTools.CopyToNativeArray(new IntPtr(1), 0));
        Assert.Throws<ArgumentNullException>(() => FMCoreTools.CopyToNativeArray(IntPtr.Zero, 4));
    }

    [Fact]
    public void PointerConversionsCopyAndReuseTheDestination()
    {
        Assert.Equal(IntPtr.Zero, FMCoreTools.ConvertToIntPtr((byte[])null));
        Assert.Equal(IntPtr.Zero, FMCoreTools.ConvertToIntPtr((sbyte[])null, IntPtr.Zero));

        IntPtr first = FMCoreTools.ConvertToIntPtr(new byte[] { 1, 2, 3, 4 });
        // Given a destination, ConvertToIntPtr writes into it and returns it. Only the first two
        // bytes change, so 3 and 4 remain.
        IntPtr reused = new byte[] { 7, 8 }.ConvertToIntPtr(first);
        Assert.Equal(first, reused);
        Assert.Equal(new byte[] { 7, 8, 3, 4 }, first.ConvertToByteArray(4));

        IntPtr copied = FMCoreTools.CopyToIntPtr(first, 4);
        Assert.Equal(new byte[] { 7, 8, 3, 4 }, FMCoreTools.ConvertToByteArray(copied, 4));
        // CopyToIntPtr returns a passed destination and otherwise a new block. A zero source or a
        // zero length throws.
        Assert.Equal(copied, FMCoreTools.CopyToIntPtr(first, 2, copied));
        Assert.Throws<ArgumentException>(() => FMCoreTools.CopyToIntPtr(IntPtr.Zero, 4));
        Assert.Throws<ArgumentException>(() => FMCoreTools.CopyToIntPtr(first, 0, copied));

        IntPtr signed = FMCoreTools.ConvertToIntPtr(new sbyte[] { -1, 1 });
        Assert.Equal(new byte[] { 255, 1 }, FMCoreTools.ConvertToByteArray(signed, 2));
        foreach (IntPtr pointer in new[] { first, copied, signed }) Marshal.FreeHGlobal(pointer);
    }

    [Fact]
    public void SignedAndUnsignedBytesKeepTheirBits()
    {
        // Both casts keep the bit pattern (255 becomes -1, -128 becomes 128) and give null for
        // null.
        Assert.Equal(new sbyte[] { -1, 127 }, FMCoreTools.ConvertToSByteArray(new byte[] { 255, 127 }));
        Assert.Equal(new byte[] { 128, 0 }, FMCoreTools.ConvertToByteArray(new sbyte[] { -128, 0 }));
        Assert.Null(FMCoreTools.ConvertToSByteArray(null));
        Assert.Null(FMCoreTools.ConvertToByteArray((sbyte[])null));
    }
}
