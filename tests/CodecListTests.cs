/*
 * Checks the codec listing: the general listing and the native encoder and decoder flags it sets,
 * then the per-category lists. Those lists come back padded with NUL characters, so each is
 * trimmed before its lines are counted or matched.
 */
using EvnoTro.FMMedia;
using Xunit;

public class CodecListTests
{
    [Fact]
    public void AllCodecsSetTheNativeFlags()
    {
        // The sync getter first starts the request that the async one waits for and analyzes.
        FMMediaCore.GetAllMFCodecs();
        string codecs = FMMediaCore.GetAllMFCodecsAsync().Result;
        Assert.Contains("VP8", codecs);
        Assert.True(FMMediaCore.GetNativeEncoder_VP8() && FMMediaCore.GetNativeEncoder_VP9() && FMMediaCore.GetNativeEncoder_AV1());
        Assert.True(FMMediaCore.GetNativeDecoder_VP8() && FMMediaCore.GetNativeDecoder_VP9() && FMMediaCore.GetNativeDecoder_AV1());
        Assert.False(FMMediaCore.GetNativeEncoder_AVC() || FMMediaCore.GetNativeDecoder_AVC());
    }

    [Fact]
    public void CategoryQueriesListOnlyTheirKindAndNoHardware()
    {
        // Passing false gives exactly three lines, each ending in the video-encoder tag, and
        // passing true gives an empty list.
        string encoders = FMMediaCore.GetVideoEncoderCodecListMFT(false).TrimEnd('\0');
        Assert.Equal(3, encoders.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.All(encoders.Split('\n', System.StringSplitOptions.RemoveEmptyEntries), line => Assert.EndsWith("| video encoder", line));
        Assert.Equal("", FMMediaCore.GetVideoEncoderCodecListMFT(true).TrimEnd('\0'));
        // The audio decoder list holds a single line, for libopus.
        Assert.Matches("^libopus [^\n]* \\| audio decoder\n$", FMMediaCore.GetAudioDecoderCodecListMFT(false).TrimEnd('\0'));
    }
}
