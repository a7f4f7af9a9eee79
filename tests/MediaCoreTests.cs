/*
 * Tests FMMediaCore helpers: pad-size flooring, the nearest supported audio sample rate, bitrate
 * estimates, and the H.264 NAL unit readers on Annex B and AVCC data.
 */
using EvnoTro.FMMedia;
using UnityEngine;
using Xunit;
using static EvnoTro.FMMedia.FMMediaCore;

public class MediaCoreTests
{
    [Fact]
    public void MatchPadSizeFloorsToThePadOfTheResolution()
    {
        var small = new Vector2(1000, 700);
        // At 1000 x 700 each side floors to a multiple of 16 (62 x 16 and 43 x 16). At 3000 x 100
        // both sides use 64 (46 x 64 and 1 x 64). 10 x 10 rises to one step of 16.
        MatchPadSize(ref small);
        Assert.Equal((992f, 688f), (small.x, small.y));

        var large = new Vector2(3000, 100);
        MatchPadSize(ref large);
        Assert.Equal((2944f, 64f), (large.x, large.y));

        var tiny = new Vector2(10, 10);
        MatchPadSize(ref tiny);
        Assert.Equal((16f, 16f), (tiny.x, tiny.y));
    }

    [Fact]
    public void ClosestSampleRateIsTheNearestSupportedOne()
    {
        // 44100 is 3900 from 48000, and 11025 is 3025 from 8000.
        Assert.Equal(FMMediaAudioSampleRate.SampleRate48000Hz, GetClosestFMMediaAudioSampleRate(44100));
        Assert.Equal(FMMediaAudioSampleRate.SampleRate8000Hz, GetClosestFMMediaAudioSampleRate(11025));
    }

    [Fact]
    public void BitratesRiseWithQualityAndStayPositiveAt720p()
    {
        foreach (var bitrate in new System.Func<float, int>[] {
            q => GetVPXBitrate(1280, 720, 30, q, FMMediaVPXVersion.VP8),
            q => GetVPXBitrate(1280, 720, 30, q, FMMediaVPXVersion.VP9),
            q => GetAV1Bitrate(1280, 720, 30, q),
            q => GetAVCBitrate(1280, 720, 30, q) })
        {
            // At 1280 x 720 and 30 fps, quality 0 must give more than 100 and less than quality 1
            // does. A 1 x 1 frame at quality 0 gives exactly 100.
            Assert.InRange(bitrate(0f), 101, bitrate(1f) - 1);
        }
        Assert.Equal(100, GetVP9Bitrate(1, 1, 1, 0f));
    }

    // SPS (7), PPS (8) with 4-byte start codes, then an IDR slice with a 3-byte one.
    static readonly byte[] AnnexB = { 0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1E, 0, 0, 0, 1, 0x68, 0xCE, 0x38, 0x80, 0, 0, 1, 0x65, 0x88, 0x84 };

    [Fact]
    public void AnnexBAndAvccAreToldApart()
    {
        Assert.True(IsAnnexBFormat(AnnexB));
        Assert.True(IsAnnexBFormat(new byte[] { 0, 0, 1, 0x65 }));
        // 0, 0, 0, 2 is a length prefix, not a start code.
        Assert.False(IsAnnexBFormat(new byte[] { 0, 0, 0, 2, 0x65, 0x88 }));
        Assert.False(IsAnnexBFormat(null));
    }

    [Fact]
    public void AnnexBReadersFindEachUnitAndItsBytes()
    {
        Assert.Equal(FMMediaNalUnitType.SPS, GetFMMediaNalUnitTypeSPS(AnnexB, 0, out byte[] sps));
        Assert.Equal(new byte[] { 0x67, 0x42, 0x00, 0x1E }, sps);

        // The last unit runs to the end of the data.
        byte[] spsPps = AnnexB[..16];
        // Offset 8 is the PPS start code. The PPS bytes begin at 12 and, with the data cut at 16,
        // run to the end.
        Assert.Equal(FMMediaNalUnitType.PPS, GetFMMediaNalUnitTypePPS(spsPps, 8, out byte[] pps));
        Assert.Equal(new byte[] { 0x68, 0xCE, 0x38, 0x80 }, pps);

        Assert.Equal(FMMediaNalUnitType.PPS, GetNalUnitTypesFromAnnexB(AnnexB, 8, out int offset, out int length));
        // In the full stream the PPS ends where the next start code begins, at 16, so its length
        // is 4.
        Assert.Equal((12, 4), (offset, length));

        // A 3-byte start code.
        Assert.Equal(FMMediaNalUnitType.SPS, GetFMMediaNalUnitTypeSPS(new byte[] { 0, 0, 1, 0x67, 0x42, 0x00, 0x1E }, 0, out sps));
        Assert.Equal(new byte[] { 0x67, 0x42, 0x00, 0x1E }, sps);
    }

    [Fact]
    public void AvccReaderChecksTheLengthPrefix()
    {
        byte[] avcc = { 9, 9, 0, 0, 0, 3, 0x65, 0x88, 0x84 };
        // At offset 2 a 4-byte big-endian length of 3 precedes the unit, so the unit starts at 6.
        // Header 0x65 has type 5, an IDR slice.
        Assert.Equal(FMMediaNalUnitType.IDRSlice, GetNalUnitTypesFromAVCC(avcc, 2, out int offset, out int length));
        Assert.Equal((6, 3), (offset, length));
        Assert.Equal(FMMediaNalUnitType.IDRSlice, GetFMMediaNalUnitType(avcc[2..]));

        // A unit that runs past the data, counted from the offset, is rejected.
        byte[] truncated = { 9, 9, 0, 0, 0, 5, 0x65, 0x88, 0x84 };
        // A length of 5 from byte 6 would need 11 bytes, but only 9 exist.
        Assert.Equal(FMMediaNalUnitType.Unspecified, GetNalUnitTypesFromAVCC(truncated, 2, out _, out length));
        Assert.Equal(0, length);
        Assert.Equal(FMMediaNalUnitType.Unspecified, GetFMMediaNalUnitTypeSPS(truncated, 2, out byte[] sps));
        Assert.Null(sps);
    }

    [Fact]
    public void CountSliceNalusCountsIdrAndNonIdrSlices()
    {
        byte[] stream = new byte[AnnexB.Length + 6];
        AnnexB.CopyTo(stream, 0);
        new byte[] { 0, 0, 1, 0x41, 0x9A, 0x02 }.CopyTo(stream, AnnexB.Length);
        // The appended 0x41 unit has type 1, a slice, and 0x65 has type 5, giving 2. The first 16
        // bytes hold only SPS and PPS.
        Assert.Equal(2, CountSliceNALUs(stream));
        Assert.Equal(0, CountSliceNALUs(AnnexB[..16]));
    }
}
