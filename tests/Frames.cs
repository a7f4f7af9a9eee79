using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using EvnoTro;
using EvnoTro.FMMedia;
using Xunit;

// Test frames and waits shared by the codec tests.
static class Frames
{
    /// <summary>Planar YUV of a gradient that moves with frame; chroma follows it too.</summary>
    public static byte[] Gradient(int width, int height, FMYUVCore.FMChromaSubsampling subsampling, int frame = 0)
    {
        int chromaWidth = subsampling == FMYUVCore.FMChromaSubsampling.Subsampling444 ? width : width / 2;
        int chromaHeight = subsampling == FMYUVCore.FMChromaSubsampling.Subsampling444 ? height : height / 2;
        int chroma = subsampling == FMYUVCore.FMChromaSubsampling.Gray ? 0 : chromaWidth * chromaHeight;
        var yuv = new byte[width * height + 2 * chroma];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                yuv[y * width + x] = (byte)(16 + (x * 3 + y * 2 + frame * 4) % 220);
        for (int i = 0; i < chroma; i++)
        {
            yuv[width * height + i] = (byte)(96 + i % chromaWidth);
            yuv[width * height + chroma + i] = (byte)(160 - i / chromaWidth);
        }
        return yuv;
    }

    /// <summary>Mean absolute difference of the Y planes of a decoded frame and its input.</summary>
    public static double LumaError(FMFrameData frame, byte[] input)
    {
        var luma = new byte[frame.Width * frame.Height];
        Marshal.Copy(frame.YUVPtr, luma, 0, luma.Length);
        double sum = 0;
        for (int i = 0; i < luma.Length; i++) sum += Math.Abs(luma[i] - input[i]);
        return sum / luma.Length;
    }
}

/// <summary>What a codec's callback received, in order.</summary>
sealed class Callbacks<T>
{
    readonly BlockingCollection<T> received = new BlockingCollection<T>();

    public void Add(T value) { received.Add(value); }

    public T Next()
    {
        Assert.True(received.TryTake(out T value, TimeSpan.FromSeconds(10)), "no callback");
        return value;
    }

    /// <summary>The next value, once the codec has also cleared its busy flag, which some clear
    /// only after the callback returns: a frame handed in before then is queued, not coded.</summary>
    public T Next(Func<bool> busy)
    {
        T value = Next();
        Assert.True(System.Threading.SpinWait.SpinUntil(() => !busy(), TimeSpan.FromSeconds(10)), "still busy");
        return value;
    }

    public bool None() { return !received.TryTake(out _, TimeSpan.FromMilliseconds(300)); }
}
