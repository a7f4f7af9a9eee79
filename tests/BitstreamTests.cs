using EvnoTro.FMMedia;
using Xunit;
using static EvnoTro.FMMedia.FMAOMCore;

// Bitstream helpers on hand-made headers; the codec tests check them on real encoder output.
public class BitstreamTests
{
    [Fact]
    public void JpegSizeIsReadFromTheFirstSofSegment()
    {
        byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0xF0, 0x01, 0x40, 0x03, 0x01, 0x22 };
        Assert.True(FMJPEGCore.TryGetJPEGSize(jpeg, out int width, out int height));
        Assert.Equal((320, 240), (width, height));

        byte[] noSoi = (byte[])jpeg.Clone();
        noSoi[1] = 0xD9;
        Assert.False(FMJPEGCore.TryGetJPEGSize(noSoi, out _, out _));

        // A segment length under 2 stops the scan instead of looping.
        byte[] malformed = (byte[])jpeg.Clone();
        malformed[5] = 0x01;
        Assert.False(FMJPEGCore.TryGetJPEGSize(malformed, out width, out height));
        Assert.Equal((0, 0), (width, height));
    }

    [Fact]
    public void Vp8KeyframeHeaderGivesItsSize()
    {
        byte[] key = { 0x50, 0x00, 0x00, 0x9D, 0x01, 0x2A, 0x40, 0x00, 0x30, 0x00 };
        Assert.True(FMVPXCore.IsVP8Keyframe(key, out int width, out int height));
        Assert.Equal((64, 48), (width, height));

        byte[] inter = (byte[])key.Clone();
        inter[0] |= 1;
        Assert.False(FMVPXCore.IsVP8Keyframe(inter, out width, out _));
        Assert.Equal(0, width);
        Assert.False(FMVPXCore.IsVP8Keyframe(key[..9], out _, out _));
    }

    [Fact]
    public void Vp9KeyframeHeaderGivesItsSizeAfterTheColourConfig()
    {
        // Profile 0, key frame, shown; sync code; colour space 1, range 0; 63 and 47 in 16 bits.
        byte[] key = { 0x82, 0x49, 0x83, 0x42, 0x20, 0x03, 0xF0, 0x02, 0xF0, 0x00 };
        Assert.True(FMVPXCore.IsVP9Keyframe(key, out int width, out int height));
        Assert.Equal((64, 48), (width, height));
    }

    // Temporal delimiter, sequence header, then a frame OBU whose first byte is 0x10: a shown
    // key frame (show_existing_frame 0, frame type 0, show_frame 1).
    static readonly byte[] KeyTemporalUnit = { 0x12, 0x00, 0x0A, 0x03, 0xAA, 0xBB, 0xCC, 0x32, 0x05, 0x10, 0x00, 0x00, 0x00, 0x00 };

    [Fact]
    public void SequenceHeaderIsSeenAfterTheTemporalDelimiter()
    {
        Assert.True(IsFirstOBUSequenceHeader(KeyTemporalUnit));
        Assert.True(IsFirstOBUSequenceHeader(KeyTemporalUnit[2..]));
        Assert.False(IsFirstOBUSequenceHeader(KeyTemporalUnit[7..]));
        Assert.False(IsFirstOBUSequenceHeader(null));
    }

    [Fact]
    public void ExtractAv1ObuCopiesTheWholeObu()
    {
        Assert.True(ExtractAV1OBU(KeyTemporalUnit, FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER, out byte[] sequence));
        Assert.Equal(new byte[] { 0x0A, 0x03, 0xAA, 0xBB, 0xCC }, sequence);

        // With an extension byte the OBU starts one byte earlier.
        byte[] extended = { 0x12, 0x00, 0x0E, 0x00, 0x02, 0xAA, 0xBB };
        Assert.True(ExtractAV1OBU(extended, FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER, out sequence));
        Assert.Equal(extended[2..], sequence);

        Assert.False(ExtractAV1OBU(KeyTemporalUnit, FMAOM_OBU_TYPE.OBU_METADATA, out byte[] none));
        Assert.Null(none);
        // An OBU without a size field, or one that runs past the data, stops the scan.
        Assert.False(ExtractAV1OBU(new byte[] { 0x08, 0xAA }, FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER, out _));
        Assert.False(ExtractAV1OBU(KeyTemporalUnit[..6], FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER, out _));
    }

    [Fact]
    public void Av1KeyframeNeedsAShownKeyFrameAfterASequenceHeader()
    {
        Assert.True(IsAV1Keyframe(KeyTemporalUnit, out _, out _));

        byte[] inter = (byte[])KeyTemporalUnit.Clone();
        inter[9] = 0x30; // frame type 1 (inter), shown
        Assert.False(IsAV1Keyframe(inter, out _, out _));

        byte[] hidden = (byte[])KeyTemporalUnit.Clone();
        hidden[9] = 0x00; // key frame, not shown
        Assert.False(IsAV1Keyframe(hidden, out _, out _));

        // A key frame without a sequence header before it is not counted.
        byte[] noSequence = { 0x12, 0x00, 0x32, 0x05, 0x10, 0x00, 0x00, 0x00, 0x00 };
        Assert.False(IsAV1Keyframe(noSequence, out _, out _));
    }
}
