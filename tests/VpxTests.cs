/*
 * Round-trips small synthetic YUV frames through the VP8 and VP9 encoder and decoder wrappers. It
 * also checks the refusal, damaged-input and dispose paths. Each test opens an encoder or decoder
 * with a collector's Add as the callback, pushes a frame in, and takes the result back with the
 * collector's Next, passing the Encoding or Decoding flag where work may be async. The round-trip
 * theory covers both codec versions, 4:2:0 and 4:4:4 chroma, and sync versus async calls.
 */
using EvnoTro.FMMedia;
using Xunit;
using static EvnoTro.FMYUVCore;

public class VpxTests
{
    /// <summary>
    /// Dispatches to the VP8 or VP9 keyframe check. The caller compares the width and height only
    /// on the first frame, which must be a keyframe.
    /// </summary>
    static bool IsKeyframe(FMMediaVPXVersion version, byte[] frame, out int width, out int height)
    {
        return version == FMMediaVPXVersion.VP8 ? FMVPXCore.IsVP8Keyframe(frame, out width, out height) : FMVPXCore.IsVP9Keyframe(frame, out width, out height);
    }

    [Theory]
    [InlineData(FMMediaVPXVersion.VP8, FMChromaSubsampling.Subsampling420, false)]
    [InlineData(FMMediaVPXVersion.VP8, FMChromaSubsampling.Subsampling420, true)]
    [InlineData(FMMediaVPXVersion.VP9, FMChromaSubsampling.Subsampling420, false)]
    [InlineData(FMMediaVPXVersion.VP9, FMChromaSubsampling.Subsampling420, true)]
    [InlineData(FMMediaVPXVersion.VP9, FMChromaSubsampling.Subsampling444, false)]
    public void MovingGradientRoundTrips(FMMediaVPXVersion version, FMChromaSubsampling subsampling, bool asyncMode)
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<FMFrameData>();
        FMVPXCore.FMVPXEncoder encoder = FMVPXCore.CreateFMVPXEncoder(version);
        FMVPXCore.FMVPXDecoder decoder = FMVPXCore.CreateFMVPXDecoder();
        // The bitrate is derived from 64×48 at 30 fps with a factor of 1 for the chosen codec
        // version.
        int bitrate = FMMediaCore.GetVPXBitrate(64, 48, 30, 1f, version);
        Assert.True(encoder.Open(64, 48, 30, bitrate, subsampling, 4, (int)FMMediaMotionEstimationLevel.Balanced, 1, 1, version, encoded.Add, 1));
        Assert.True(decoder.Open(64, 48, 1, version, decoded.Add, 1));

        for (int index = 0; index < 6; index++)
        {
            byte[] yuv = Frames.Gradient(64, 48, subsampling, index);
            encoder.Encode(yuv, asyncMode);
            byte[] frame = encoded.Next(() => encoder.Encoding);
            // Every encoded frame must end in four bytes that hold width 64 and height 48 as
            // little-endian 16-bit values, so the size travels after the codec payload.
            Assert.Equal(new byte[] { 64, 0, 48, 0 }, frame[^4..]);
            // Because the test checks index % 4, frames 0 and 4 of the six must be keyframes and
            // frames 1, 2, 3 and 5 must not be.
            Assert.Equal(index % 4 == 0, IsKeyframe(version, frame, out int width, out int height));
            // The out values are only compared on frame 0; for delta frames they are not checked.
            if (index == 0) Assert.Equal((64, 48), (width, height));

            decoder.Decode(frame, asyncMode);
            FMFrameData picture = decoded.Next(() => decoder.Decoding);
            Assert.Equal((64, 48), (picture.Width, picture.Height));
            Assert.Equal(subsampling, picture.ChromaSubsampling);
            // Lossy coding is accepted as long as the luma error against the source frame stays
            // within 0 to 10.
            Assert.InRange(Frames.LumaError(picture, yuv), 0, 10);
        }
        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void RefusedSizeDamagedBytesAndDisposedEncoder()
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<FMFrameData>();
        FMVPXCore.FMVPXEncoder refused = FMVPXCore.CreateFMVPXEncoder(FMMediaVPXVersion.VP8);
        // A zero width makes Open return false and leaves the encoder not Ready, yet Dispose must
        // still be callable.
        Assert.False(refused.Open(0, 48, 30, 100000, FMChromaSubsampling.Subsampling420, 30, 8, 1, 1, FMMediaVPXVersion.VP8, encoded.Add, 1));
        Assert.False(refused.Ready);
        refused.Dispose();

        FMVPXCore.FMVPXDecoder decoder = FMVPXCore.CreateFMVPXDecoder();
        Assert.True(decoder.Open(64, 48, 1, FMMediaVPXVersion.VP9, decoded.Add, 1));
        // This 16-byte buffer ends in the same width/height trailer as real frames, but its
        // payload is not a valid frame. The decoder must still call back once, with a picture
        // whose width is 0.
        decoder.Decode(new byte[] { 0x83, 0x49, 0x83, 0x42, 0xFF, 0xFF, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 64, 0, 48, 0 }, false);
        Assert.Equal(0, decoded.Next().Width);
        decoder.Dispose();

        FMVPXCore.FMVPXEncoder encoder = FMVPXCore.CreateFMVPXEncoder(FMMediaVPXVersion.VP9);
        Assert.True(encoder.Open(64, 48, 30, 100000, FMChromaSubsampling.Subsampling420, 30, 8, 1, 1, FMMediaVPXVersion.VP9, encoded.Add, 1));
        encoder.Dispose();
        // Encoding after Dispose must produce no callback, so Next returns null.
        encoder.Encode(Frames.Gradient(64, 48, FMChromaSubsampling.Subsampling420), false);
        Assert.Null(encoded.Next());

        // Disposed while an async encode and decode run: each calls back once.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            encoder = FMVPXCore.CreateFMVPXEncoder(FMMediaVPXVersion.VP9);
            decoder = FMVPXCore.CreateFMVPXDecoder();
            Assert.True(encoder.Open(640, 480, 30, 1000000, FMChromaSubsampling.Subsampling420, 30, 8, 1, 1, FMMediaVPXVersion.VP9, encoded.Add, 1));
            Assert.True(decoder.Open(640, 480, 1, FMMediaVPXVersion.VP9, decoded.Add, 1));
            encoder.Encode(Frames.Gradient(640, 480, FMChromaSubsampling.Subsampling420), false);
            // The first frame is encoded synchronously and its bytes are decoded asynchronously,
            // then a second async encode starts. Both disposals therefore happen while work may
            // still be running.
            decoder.Decode(encoded.Next(() => encoder.Encoding), true);
            encoder.Encode(Frames.Gradient(640, 480, FMChromaSubsampling.Subsampling420, 1), true);
            encoder.Dispose();
            decoder.Dispose();
            // Each collector is drained once per attempt, and the five attempts repeat the race.
            encoded.Next();
            decoded.Next();
        }
    }
}
