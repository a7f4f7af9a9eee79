/*
 * Drives the AV1 encoder and decoder together on 64 x 48 frames. Six moving gradients are encoded,
 * each result is decoded at once, and both synchronous and asynchronous modes are run. Each
 * encoded frame is checked for its trailer bytes and whether it is a key frame, and each picture
 * for its size, subsampling and luma error. A second test covers damaged input, encoding after
 * Dispose, and disposing while asynchronous work runs.
 */
using EvnoTro.FMMedia;
using Xunit;
using static EvnoTro.FMMedia.FMAOMCore;
using static EvnoTro.FMYUVCore;

public class AomTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MovingGradientRoundTrips(bool asyncMode)
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<FMFrameData>();
        FMAOMEncoder encoder = CreateFMAOMEncoder();
        FMAOMDecoder decoder = CreateFMAOMDecoder();
        int bitrate = FMMediaCore.GetAV1Bitrate(64, 48, 30, 1f);
        Assert.True(encoder.Open(64, 48, 30, bitrate, FMChromaSubsampling.Subsampling420, 4, (int)FMMediaMotionEstimationLevel.Balanced, 1, 1, encoded.Add, 1));
        Assert.True(decoder.Open(64, 48, 1, decoded.Add, 1));

        for (int index = 0; index < 6; index++)
        {
            byte[] yuv = Frames.Gradient(64, 48, FMChromaSubsampling.Subsampling420, index);
            encoder.Encode(yuv, asyncMode);
            byte[] frame = encoded.Next(() => encoder.Encoding);
            // Each encoded frame ends with 64, 0, 48, 0: the width and height as two-byte values,
            // low byte first.
            Assert.Equal(new byte[] { 64, 0, 48, 0 }, frame[^4..]);
            // Frames 0 and 4 are the expected key frames, and the sequence-header test, the OBU
            // extraction and IsAV1Keyframe must all agree with that.
            bool key = index % 4 == 0;
            Assert.Equal(key, IsFirstOBUSequenceHeader(frame));
            Assert.Equal(key, ExtractAV1OBU(frame, FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER, out byte[] sequence));
            if (key) Assert.Equal(0x0A, sequence[0]);
            Assert.Equal(key, IsAV1Keyframe(frame, out _, out _));

            decoder.Decode(frame, asyncMode);
            FMFrameData picture = decoded.Next(() => decoder.Decoding);
            Assert.Equal((64, 48), (picture.Width, picture.Height));
            Assert.Equal(FMChromaSubsampling.Subsampling420, picture.ChromaSubsampling);
            // Lossy coding is allowed, but the luma error that Frames.LumaError reports against
            // the source must stay within 10.
            Assert.InRange(Frames.LumaError(picture, yuv), 0, 10);
        }
        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void DamagedBytesAndDisposedEncoder()
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<FMFrameData>();
        FMAOMDecoder decoder = CreateFMAOMDecoder();
        Assert.True(decoder.Open(64, 48, 1, decoded.Add, 1));
        // These bytes end with the same width and height trailer as real frames, yet the decoder
        // must still call back, with a frame of width 0.
        decoder.Decode(new byte[] { 0x12, 0x00, 0x0A, 0x0B, 0xFF, 0x00, 0x13, 0x37, 0xFF, 0xFF, 0x32, 0x7F, 0x10, 64, 0, 48, 0 }, false);
        Assert.Equal(0, decoded.Next().Width);
        decoder.Dispose();

        FMAOMEncoder encoder = CreateFMAOMEncoder();
        Assert.True(encoder.Open(64, 48, 30, 100000, FMChromaSubsampling.Subsampling420, 30, 8, 1, 1, encoded.Add, 1));
        // Encode after Dispose must not call back with any frame.
        encoder.Dispose();
        encoder.Encode(Frames.Gradient(64, 48, FMChromaSubsampling.Subsampling420), false);
        Assert.Null(encoded.Next());

        // Disposed while an async encode and decode run: each calls back once.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            encoder = CreateFMAOMEncoder();
            decoder = CreateFMAOMDecoder();
            Assert.True(encoder.Open(640, 480, 30, 1000000, FMChromaSubsampling.Subsampling420, 30, 8, 1, 1, encoded.Add, 1));
            Assert.True(decoder.Open(640, 480, 1, decoded.Add, 1));
            encoder.Encode(Frames.Gradient(640, 480, FMChromaSubsampling.Subsampling420), false);
            decoder.Decode(encoded.Next(() => encoder.Encoding), true);
            encoder.Encode(Frames.Gradient(640, 480, FMChromaSubsampling.Subsampling420, 1), true);
            encoder.Dispose();
            decoder.Dispose();
            encoded.Next();
            decoded.Next();
        }
    }
}
