/*
 * Checks Opus framing arithmetic and the chunk packing used for combined packets. Frames are 20
 * ms: 320 samples at 16 kHz and 960 at 48 kHz, and 44100 is refused.
 */
using System;
using System.Collections.Generic;
using EvnoTro.FMMedia;
using Xunit;

public class OpusFramingTests
{
    [Fact]
    public void FrameSizeIs20msOfSamplesAtSupportedRates()
    {
        Assert.Equal(320, FMOPUSCore.GetFrameSize(16000));
        Assert.Equal(960, FMOPUSCore.GetFrameSize(48000));
        Assert.Throws<ArgumentException>(() => FMOPUSCore.GetFrameSize(44100));
        Assert.Equal(320 * 2 * 4, FMOPUSCore.GetFrameByteCount(320, 2, 32));
    }

    [Fact]
    public void MultipleByteArraysRoundTripWithLengthPrefixes()
    {
        var chunks = new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[0], new byte[65535] };
        byte[] combined = FMOPUSCore.EncodeMultipleByteArrays(chunks);
        // Each chunk gets a 4-byte prefix: 3 + 0 + 65535 payload bytes plus 12. 65535 is the
        // largest allowed chunk, and a cut at 9 bytes leaves only 2 bytes of the second prefix.
        Assert.Equal(3 + 65535 + 3 * 4, combined.Length);
        Assert.Equal(chunks, FMOPUSCore.DecodeMultipleByteArrays(combined));

        Assert.Throws<InvalidOperationException>(() => FMOPUSCore.EncodeMultipleByteArrays(new List<byte[]> { new byte[65536] }));
        // A length prefix cut short gives null.
        Assert.Null(FMOPUSCore.DecodeMultipleByteArrays(combined[..9]));
    }
}
