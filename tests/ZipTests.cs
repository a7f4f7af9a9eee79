/*
 * Checks FMZipCore's gzip compress and decompress pair on generated text and on a run of a single
 * byte. A round trip must give the input back behind a gzip header. Stored output must be larger
 * than the input, best compression must be smaller than stored, and empty input to Compress gives
 * null. Decompress must return null for null, empty, wrong magic, a zero or oversized trailing
 * size, and damaged deflate data.
 */
using System;
using System.Linq;
using System.Text;
using EvnoTro.FMZip;
using Xunit;

public class ZipTests
{
    /// <summary>
    /// Appends lines until the text reaches 6000 characters. The values of i * 7919 % 1000 and the
    /// square root vary on every line, so the text compresses but not trivially.
    /// </summary>
    static byte[] VariedText()
    {
        var text = new StringBuilder();
        for (int i = 0; text.Length < 6000; i++) text.Append($"line {i}: {i * 7919 % 1000} frames, {Math.Sqrt(i):F3} s\n");
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    [Fact]
    public void CompressThenDecompressGivesTheBytesBack()
    {
        byte[] input = VariedText();
        byte[] gzip = FMZipCore.Compress(input, FMZipCompressionLevel.Z_DEFAULT_COMPRESSION);
        // A gzip member starts with the magic bytes 1F 8B followed by compression method 8,
        // deflate.
        Assert.Equal(new byte[] { 0x1F, 0x8B, 8 }, gzip[..3]);
        Assert.True(gzip.Length < input.Length);
        Assert.Equal(input, FMZipCore.Decompress(gzip));
    }

    [Fact]
    public void NoCompressionIsNoSmallerThanBestCompression()
    {
        byte[] repetitive = Enumerable.Repeat((byte)'a', 4000).ToArray();
        byte[] stored = FMZipCore.Compress(repetitive, FMZipCompressionLevel.Z_NO_COMPRESSION);
        byte[] best = FMZipCore.Compress(repetitive, FMZipCompressionLevel.Z_BEST_COMPRESSION);
        // Stored blocks add header, trailer and block overhead to the 4000 bytes, so the
        // uncompressed output comes out larger than the input.
        Assert.True(stored.Length > repetitive.Length);
        Assert.True(best.Length < stored.Length);
        Assert.Equal(repetitive, FMZipCore.Decompress(stored));
        // Empty input gives null rather than an empty gzip member.
        Assert.Null(FMZipCore.Compress(new byte[0], FMZipCompressionLevel.Z_BEST_SPEED));
    }

    [Fact]
    public void DecompressRejectsWhatIsNotAWholeGzipMember()
    {
        byte[] gzip = FMZipCore.Compress(VariedText(), FMZipCompressionLevel.Z_BEST_SPEED);
        Assert.Null(FMZipCore.Decompress(null));
        Assert.Null(FMZipCore.Decompress(new byte[0]));

        byte[] notGzip = (byte[])gzip.Clone();
        // Changing the second magic byte from 8B to 8C makes the data no longer gzip.
        notGzip[1] = 0x8C;
        Assert.Null(FMZipCore.Decompress(notGzip));

        byte[] sizeZero = (byte[])gzip.Clone();
        // The last four bytes are the gzip ISIZE, the uncompressed length, and a value of zero
        // must be rejected.
        Array.Clear(sizeZero, sizeZero.Length - 4, 4);
        Assert.Null(FMZipCore.Decompress(sizeZero));

        byte[] pastRatio = (byte[])gzip.Clone();
        // ISIZE is set to 1033 times the compressed length, and Decompress must refuse that
        // declared size.
        BitConverter.GetBytes((uint)(gzip.Length * 1033)).CopyTo(pastRatio, pastRatio.Length - 4);
        Assert.Null(FMZipCore.Decompress(pastRatio));

        byte[] damaged = (byte[])gzip.Clone();
        // XOR with 0x5A over bytes 20 to 39 corrupts data past the 10-byte header, inside the
        // deflate stream.
        for (int i = 20; i < 40; i++) damaged[i] ^= 0x5A;
        Assert.Null(FMZipCore.Decompress(damaged));
    }
}
