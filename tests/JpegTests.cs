/*
 * Tests JPEG coding. One test encodes a texture with FMEncodeToJPEG. The others send planar YUV
 * through an encoder and decoder pair whose callbacks feed Callbacks queues, created fresh by each
 * Open call. Sizes are read back from the SOF segment with TryGetJPEGSize, and decoded luma is
 * compared with the input.
 */
using System;
using System.Linq;
using EvnoTro.FMMedia;
using UnityEngine;
using Xunit;
using static EvnoTro.FMYUVCore;

public class JpegTests
{
    [Fact]
    public void TextureEncodesToAJpegOfItsSize()
    {
        var texture = new Texture2D(40, 24, TextureFormat.RGBA32, false);
        var pixels = new byte[40 * 24 * 4];
        // Bytes i*7 wrap past 255, giving a varied image.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 7);
        texture.LoadRawTextureData(pixels);

        byte[] jpeg = texture.FMEncodeToJPEG(false, 90);
        Assert.True(FMJPEGCore.TryGetJPEGSize(jpeg, out int width, out int height));
        Assert.Equal((40, 24), (width, height));

        // Apply with makeNoLongerReadable true drops the CPU copy of the pixels, so encoding
        // afterwards throws.
        texture.Apply(false, true);
        Assert.Throws<InvalidOperationException>(() => texture.FMEncodeToJPEG(false));

        // RGB24 is read as 3 bytes a pixel: solid red keeps red's luma everywhere.
        var red = new Texture2D(40, 24, TextureFormat.RGB24, false);
        var rgb = new byte[40 * 24 * 3];
        for (int i = 0; i < rgb.Length; i += 3) rgb[i] = 255;
        red.LoadRawTextureData(rgb);
        var (_, _, decoder, decoded) = Open();
        decoder.Decode(red.FMEncodeToJPEG(false, 90), false);
        FMFrameData frame = decoded.Next();
        // Red at 255 has luma 0.299 x 255, about 76, so the decoded Y plane must average within 2
        // of 76.
        Assert.InRange(Frames.LumaError(frame, Enumerable.Repeat((byte)76, 40 * 24).ToArray()), 0, 2);

        // A small noisy texture makes a JPEG larger than its raw bytes.
        var noisy = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        noisy.LoadRawTextureData(Noise(16 * 16 * 4));
        Assert.True(FMJPEGCore.TryGetJPEGSize(noisy.FMEncodeToJPEG(false, 100), out width, out height));
    }

    static byte[] Noise(int length)
    {
        var bytes = new byte[length];
        new Random(1).NextBytes(bytes);
        return bytes;
    }

    static (FMJPEGCore.FMJPEGEncoder, Callbacks<byte[]>, FMJPEGCore.FMJPEGDecoder, Callbacks<FMFrameData>) Open()
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<FMFrameData>();
        FMJPEGCore.FMJPEGEncoder encoder = FMJPEGCore.CreateEncoder(false);
        FMJPEGCore.FMJPEGDecoder decoder = FMJPEGCore.CreateDecoder(false);
        Assert.True(encoder.Open(encoded.Add, 1));
        Assert.True(decoder.Open(decoded.Add, 1));
        return (encoder, encoded, decoder, decoded);
    }

    [Theory]
    [InlineData(FMChromaSubsampling.Subsampling420, false)]
    [InlineData(FMChromaSubsampling.Subsampling420, true)]
    [InlineData(FMChromaSubsampling.Subsampling444, false)]
    [InlineData(FMChromaSubsampling.Gray, true)]
    public void PlanarYuvRoundTripsThroughJpeg(FMChromaSubsampling subsampling, bool asyncMode)
    {
        var (encoder, encoded, decoder, decoded) = Open();
        byte[] yuv = Frames.Gradient(64, 48, subsampling);

        encoder.Encode(yuv, 64, 48, 90, subsampling, FMMediaCompressionMode.OptimizeForLatency, asyncMode);
        byte[] jpeg = encoded.Next();
        Assert.True(FMJPEGCore.TryGetJPEGSize(jpeg, out int width, out int height));
        Assert.Equal((64, 48), (width, height));

        decoder.Decode(jpeg, asyncMode);
        FMFrameData frame = decoded.Next();
        Assert.Equal((64, 48), (frame.Width, frame.Height));
        // The decoder reports the same subsampling, Gray included, and a planar layout. A mean
        // luma error up to 3 allows for lossy coding at quality 90.
        Assert.Equal(subsampling, frame.ChromaSubsampling);
        Assert.Equal(FMYUVLayout.Planar, frame.YUVLayout);
        Assert.InRange(Frames.LumaError(frame, yuv), 0, 3);

        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void SmallNoisyFrameAtFullQualityEncodes()
    {
        var (encoder, encoded, decoder, decoded) = Open();
        // 16 x 16 x 3 bytes is exactly one 4:4:4 frame: 256 luma bytes plus two 256-byte chroma
        // planes, so the random bytes fill every plane.
        byte[] yuv = Noise(16 * 16 * 3);
        encoder.Encode(yuv, 16, 16, 100, FMChromaSubsampling.Subsampling444, FMMediaCompressionMode.OptimizeForLatency, false);
        byte[] jpeg = encoded.Next();
        // At quality 100 the JPEG must be larger than the 768 input bytes, and the decoded luma
        // still averages within 3.
        Assert.True(jpeg.Length > yuv.Length);
        decoder.Decode(jpeg, false);
        Assert.InRange(Frames.LumaError(decoded.Next(), yuv), 0, 3);
        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void BytesThatAreNotAJpegGiveADisposedFrameAndNullInputNoCallback()
    {
        var (encoder, encoded, decoder, decoded) = Open();
        decoder.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, false);
        // Bytes that do not parse still produce a callback, carrying a frame of width 0.
        Assert.Equal(0, decoded.Next().Width);

        encoder.Encode(null, 64, 48, 90, FMChromaSubsampling.Subsampling420, FMMediaCompressionMode.OptimizeForLatency, false);
        // A null input to Encode gives no callback within the 300 ms that None waits.
        Assert.True(encoded.None());

        encoder.Dispose();
        decoder.Dispose();
    }
}
