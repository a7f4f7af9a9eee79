/*
 * Exercises FMYUVEncoder and FMYUVDecoder on small pictures, and checks the shader files in the
 * repository against the material calls in FMYUVCore.cs. The encoder tests check that one Encode
 * call gives exactly one callback with the target's bytes, in both sync and async readback, and
 * that without a callback the bytes are returned. The decoder test feeds YUV held in a pointer, a
 * NativeArray or a byte array, and expects a RenderTexture of the frame size each time. The shader
 * test reads source text and compares property names by regular expression.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EvnoTro;
using EvnoTro.FMMedia;
using Unity.Collections;
using UnityEngine;
using Xunit;
using static EvnoTro.FMYUVCore;

// FMYUVCore's own code on the Unity stand-in, where Blit copies pixels and no shader runs.
public class YuvTests
{
    /// <summary>
    /// Builds a 32×16 RGBA32 texture whose 2048 bytes are i * 13 truncated to a byte. For example,
    /// index 20 gives 260, stored as 4, so a misplaced copy shows up in byte comparisons.
    /// </summary>
    static Texture2D Picture()
    {
        var texture = new Texture2D(32, 16, TextureFormat.RGBA32, false);
        texture.LoadRawTextureData(Enumerable.Range(0, 32 * 16 * 4).Select(i => (byte)(i * 13)).ToArray());
        return texture;
    }

    [Theory]
    [InlineData(FMChromaSubsampling.Subsampling420, false, 4)]
    [InlineData(FMChromaSubsampling.Subsampling420, true, 4)]
    [InlineData(FMChromaSubsampling.Subsampling42016, true, 8)]
    public void EncodeCallsBackOnceWithTheTargetsBytes(FMChromaSubsampling subsampling, bool asyncGPUReadback, int texelBytes)
    {
        var encoder = new FMYUVEncoder();
        Texture2D picture = Picture();
        int calls = 0;
        // The index 7 must reach the callback unchanged.
        encoder.Encode(picture, 32, 16, FMYUVLayout.Planar, subsampling, asyncGPUReadback, 7, (bytes, index) =>
        {
            calls++;
            Assert.Equal(7, index);
            // The target is 32×16 texels of texelBytes each: 4 bytes for plain 4:2:0 and 8 for the
            // 16-bit variant, so 32 * 16 * 8 = 4096 bytes.
            Assert.Equal(32 * 16 * texelBytes, bytes.Length);
            // Only the 4-byte case is compared with the source, because an 8-byte target cannot
            // equal the 2048 source bytes.
            if (texelBytes == 4) Assert.Equal(picture.GetRawTextureData(), bytes);
        });
        // This is checked right after Encode returns, so even with asyncGPUReadback the callback
        // must already have run exactly once.
        Assert.Equal(1, calls);
        encoder.Dispose();
    }

    [Fact]
    public void SyncEncodesDoNotFillThePendingSlots()
    {
        var encoder = new FMYUVEncoder();
        Texture2D picture = Picture();
        // Nine synchronous encodes in a row must each deliver bytes before returning.
        for (int frame = 0; frame < 9; frame++)
        {
            byte[] received = null;
            encoder.Encode(picture, 32, 16, FMYUVLayout.Planar, FMChromaSubsampling.Subsampling420, false, frame, (bytes, index) => received = bytes);
            Assert.NotNull(received);
        }

        // Without a callback the bytes are returned; a null texture reads the slot back undrawn.
        byte[] returned = (byte[])encoder.Encode(picture, 32, 16, FMYUVLayout.Planar, FMChromaSubsampling.Subsampling420).Clone();
        Assert.Equal(picture.GetRawTextureData(), returned);
        byte[] slot = null;
        encoder.Encode(null, 32, 16, FMYUVLayout.Planar, FMChromaSubsampling.Subsampling420, false, 1, (bytes, index) => slot = bytes);
        // The null-texture encode must give the same bytes as the last drawn picture.
        Assert.Equal(returned, slot);
        encoder.Dispose();
    }

    [Fact]
    public void DecodeGivesARenderTextureOfTheFrameForEachSource()
    {
        var decoder = new FMYUVDecoder();
        RenderTexture received = null;
        // A default frame carries no size or data, so no texture is handed out.
        decoder.Decode(new FMFrameData(), FMYUVLayout.Planar, texture => received = texture, false);
        Assert.Null(received);
        // A frame without a YUV layout first: the next frames' texel format differs.
        decoder.Decode(new FMFrameData { Width = 40, Height = 20, YUVData = new byte[40 * 20 * 4] }, FMYUVLayout.None, texture => received = texture, true);
        Assert.NotNull(received);

        // The frame is 40×20 at 3 bytes per pixel. The same bytes are offered through a pointer, a
        // NativeArray copy and the array itself.
        byte[] yuv = new byte[40 * 20 * 3];
        IntPtr pointer = FMCoreTools.ConvertToIntPtr(yuv);
        var fromPointer = new FMFrameData { Width = 40, Height = 20, YUVPtr = pointer, YUVPtrLength = yuv.Length };
        var fromNativeArray = new FMFrameData { Width = 40, Height = 20, YUVNativeArray = FMCoreTools.CopyToNativeArray(pointer, yuv.Length) };
        var fromBytes = new FMFrameData { Width = 40, Height = 20, YUVData = yuv };
        foreach (FMFrameData frame in new[] { fromPointer, fromNativeArray, fromBytes })
        {
            received = null;
            decoder.Decode(frame, FMYUVLayout.Planar, texture => received = texture, true);
            Assert.Equal((40, 20), (received.width, received.height));
            // After use, Decode must leave each frame's Width at 0, and the pointer frame's YUVPtr
            // at zero.
            Assert.Equal(0, frame.Width);
        }
        Assert.Equal(IntPtr.Zero, fromPointer.YUVPtr);
    }

    /// <summary>
    /// Walks up from the test binary's directory until one holds EvnoTro.slnx, then reads the path
    /// relative to that directory. If no ancestor has the file, Parent becomes null and the loop
    /// throws.
    /// </summary>
    static string RepositoryFile(string path)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "EvnoTro.slnx"))) directory = directory.Parent;
        return File.ReadAllText(Path.Combine(directory.FullName, path));
    }

    [Theory]
    [InlineData("MatRGBComposition", "FMConvertRGBComposition")]
    [InlineData("MatRGB2YUV", "FMConvertRGB2YUV")]
    [InlineData("MatYUV2RGB", "FMConvertYUV2RGB")]
    public void EachShaderNamesEveryPropertyItsMaterialSets(string material, string shader)
    {
        string code = RepositoryFile("EvnoTro/FMYUVCore.cs");
        string source = RepositoryFile($"EvnoTro/Resources/{shader}.shader");
        Assert.Contains($"Shader \"Hidden/{shader}\"", source);
        // Only the text between the Properties and SubShader keywords is searched, so a name used
        // only in pass code does not count.
        string properties = source[source.IndexOf("Properties")..source.IndexOf("SubShader")];
        // Captures each distinct quoted name passed to SetFloat or SetTexture on that material
        // variable; for example, MatRGB2YUV.SetFloat("_Name" yields _Name.
        var names = Regex.Matches(code, material + @"\.Set(?:Float|Texture)\(""(_\w+)""").Select(match => match.Groups[1].Value).Distinct().ToList();
        Assert.NotEmpty(names);
        // _MainTex is required as well. Each name must start a line in the block and be followed
        // by a space and an opening parenthesis, as a property declaration is.
        Assert.All(names.Append("_MainTex"), name => Assert.Matches(@"\n\s*" + name + @" \(", properties));
    }
}
