/*
 * Round-trips a 440 Hz tone through the Opus encoder and decoder, then measures how much decoded
 * power stays at 440 Hz. Open creates a pair whose callbacks feed Callbacks queues. Encoding gives
 * either one packet per frame or one packet packing every frame with length prefixes, and Decode
 * is told which of the two it receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvnoTro.FMMedia;
using Xunit;

public class OpusTests
{
    // One second of a 440 Hz tone, interleaved, as int16 or float samples.
    static byte[] Tone(int sampleRate, int channels, int bitDepth)
    {
        // The buffer holds one second, sampleRate x channels samples. i / channels is the frame
        // index, so every channel of a frame carries the same value.
        var pcm = new byte[sampleRate * channels * bitDepth / 8];
        for (int i = 0; i < sampleRate * channels; i++)
        {
            double sample = 0.5 * Math.Sin(2 * Math.PI * 440 * (i / channels) / sampleRate);
            if (bitDepth == 16) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(sample * 32767));
            else BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), (float)sample);
        }
        return pcm;
    }

    // The share of the first channel's power that lies at 440 Hz.
    static double ShareAt440(byte[] pcm, int sampleRate, int channels, int bitDepth)
    {
        int count = pcm.Length / (bitDepth / 8) / channels;
        double sine = 0, cosine = 0, total = 0;
        for (int i = 0; i < count; i++)
        {
            // Sample i of the first channel starts at i x channels x bitDepth/8 bytes.
            int at = i * channels * bitDepth / 8;
            double x = bitDepth == 16 ? BitConverter.ToInt16(pcm, at) / 32768.0 : BitConverter.ToSingle(pcm, at);
            sine += x * Math.Sin(2 * Math.PI * 440 * i / sampleRate);
            cosine += x * Math.Cos(2 * Math.PI * 440 * i / sampleRate);
            total += x * x;
        }
        // For a pure tone A sin(wi) over N samples, sine is about A N/2, cosine about 0 and total
        // about A² N/2. The ratio is then about 1, hence the upper bound of 1.01.
        return 2 * (sine * sine + cosine * cosine) / count / total;
    }

    static (FMOPUSCore.FMOPUSEncoder, Callbacks<byte[]>, FMOPUSCore.FMOPUSDecoder, Callbacks<byte[]>) Open(int sampleRate, int channels)
    {
        var encoded = new Callbacks<byte[]>();
        var decoded = new Callbacks<byte[]>();
        FMOPUSCore.FMOPUSEncoder encoder = FMOPUSCore.CreateEncoder();
        FMOPUSCore.FMOPUSDecoder decoder = FMOPUSCore.CreateDecoder();
        Assert.True(encoder.Open(sampleRate, channels, FMOPUSCore.StreamMode.Audio, FMOPUSCore.GetMaxPacketSize(), encoded.Add, 1));
        Assert.True(decoder.Open(sampleRate, channels, decoded.Add, 1));
        return (encoder, encoded, decoder, decoded);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ToneRoundTripsFrameByFrameAndCombined(bool asyncMode)
    {
        var (encoder, encoded, decoder, decoded) = Open(16000, 1);
        byte[] tone = Tone(16000, 1, 16);
        int frameSize = FMOPUSCore.GetFrameSize(16000);
        // At 16 kHz mono int16 a frame is 320 x 2 = 640 bytes, so the 32000-byte tone holds 50
        // frames.
        int frames = tone.Length / FMOPUSCore.GetFrameByteCount(frameSize, 1, 16);

        encoder.Encode(tone, frames, 16, false, asyncMode);
        var packets = new List<byte[]>();
        // Only the last packet also waits for Encoding to clear, so the next Encode is coded
        // rather than queued. The lambda reads i when Next calls it.
        for (int i = 0; i < frames; i++) packets.Add(encoded.Next(() => i == frames - 1 && encoder.Encoding));
        Assert.All(packets, packet => Assert.InRange(packet.Length, 1, FMOPUSCore.GetMaxPacketSize()));

        var pcm = new List<byte>();
        foreach (byte[] packet in packets)
        {
            decoder.Decode(packet, frameSize, 16, false, asyncMode);
            byte[] frame = decoded.Next();
            Assert.Equal(frameSize * 2, frame.Length);
            pcm.AddRange(frame);
        }
        Assert.InRange(ShareAt440(pcm.ToArray(), 16000, 1, 16), 0.8, 1.01);

        encoder.Encode(tone, frames, 16, true, asyncMode);
        byte[] combined = encoded.Next(() => encoder.Encoding);
        // With combine true, one callback carries all 50 packets, and decoding that packet in
        // combined mode returns the whole second.
        Assert.Equal(frames, FMOPUSCore.DecodeMultipleByteArrays(combined).Count);
        decoder.Decode(combined, frameSize, 16, true, asyncMode);
        byte[] all = decoded.Next();
        Assert.Equal(tone.Length, all.Length);
        Assert.InRange(ShareAt440(all, 16000, 1, 16), 0.8, 1.01);

        // Frames that fail to encode (7 samples is no Opus frame) are left out of a combined packet.
        encoder.Encode(tone[..(7 * 2 * 3)], 3, 16, true, asyncMode);
        // 42 bytes over 3 frames is 7 samples each. All three fail, so the combined packet holds
        // nothing.
        Assert.Empty(encoded.Next(() => encoder.Encoding));

        // A closed encoder opens again and encodes.
        encoder.Close();
        Assert.True(encoder.Open(16000, 1, FMOPUSCore.StreamMode.Audio, FMOPUSCore.GetMaxPacketSize(), encoded.Add, 1));
        encoder.Encode(tone, frames, 16, true, asyncMode);
        Assert.Equal(frames, FMOPUSCore.DecodeMultipleByteArrays(encoded.Next(() => encoder.Encoding)).Count);

        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void StereoFloatAt48kRoundTrips()
    {
        var (encoder, encoded, decoder, decoded) = Open(48000, 2);
        byte[] tone = Tone(48000, 2, 32);
        int frameSize = FMOPUSCore.GetFrameSize(48000);
        // At 48 kHz stereo float a frame is 960 x 2 x 4 = 7680 bytes, so the tone again holds 50
        // frames.
        int frames = tone.Length / FMOPUSCore.GetFrameByteCount(frameSize, 2, 32);

        encoder.Encode(tone, frames, 32, true, false);
        decoder.Decode(encoded.Next(), frameSize, 32, true, false);
        byte[] pcm = decoded.Next();
        Assert.Equal(tone.Length, pcm.Length);
        Assert.InRange(ShareAt440(pcm, 48000, 2, 32), 0.8, 1.01);

        encoder.Dispose();
        decoder.Dispose();
    }

    [Fact]
    public void UnsupportedSampleRateIsRefused()
    {
        // The encoder throws for 44100, while the decoder's Open returns false and leaves Ready
        // false.
        Assert.Throws<ArgumentOutOfRangeException>(() => FMOPUSCore.CreateEncoder().Open(44100, 1, FMOPUSCore.StreamMode.Voip, 1436, _ => { }, 1));
        FMOPUSCore.FMOPUSDecoder decoder = FMOPUSCore.CreateDecoder();
        Assert.False(decoder.Open(44100, 1, _ => { }, 1));
        Assert.False(decoder.Ready);
    }
}
