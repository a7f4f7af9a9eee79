// Example host for EvnoTro: does the engine's part (creates the package's classes and drives
// them) for one job a command.
using System;
using System.IO;
using System.Linq;
using EvnoTro;
using EvnoTro.FMDesktop;
using EvnoTro.FMMedia;
using EvnoTro.FMZip;
using EvnoTro.TORNETEC;
using UnityEngine;
using static EvnoTro.FMYUVCore;

static class Program
{
    /// <summary>
    /// Picks the job from the first argument. No argument, an unknown command, zip or jpeg without
    /// a file, or a vpx version other than 8 or 9 all fall through to the usage line and exit code
    /// 2. Only the desktop job can return anything but 0.
    /// </summary>
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "demo": return Demo();
            case "zip" when args.Length > 1: return Zip(args[1]);
            case "jpeg" when args.Length > 1: return Jpeg(args[1]);
            case "aom": return Aom();
            case "opus": return Opus();
            case "desktop": return Desktop();
            case "codecs": return Codecs();
            case "yuv": return Yuv();
            // The version is matched as text, so "8" gives VP8 and "9" gives VP9, while "08" or
            // "10" prints the usage line.
            case "vpx" when args.Length > 1 && (args[1] == "8" || args[1] == "9"): return Vpx(args[1] == "8" ? FMMediaVPXVersion.VP8 : FMMediaVPXVersion.VP9);
        }
        Console.WriteLine("usage: dotnet run --project example -- demo | zip FILE | jpeg OUT.jpg | vpx 8|9 | aom | opus | desktop | codecs | yuv");
        return 2;
    }

    // A GameObject with a Renderer and DemoObjectAnimation: Start once, then Update a frame at a time.
    static int Demo()
    {
        var gameObject = new GameObject("Demo");
        // Components are kept in the order they are added: Transform first (added by the
        // GameObject constructor), then Renderer, then the animation. SendMessage visits them in
        // that order.
        gameObject.AddComponent<Renderer>();
        var animation = gameObject.AddComponent<DemoObjectAnimation>();
        animation.color = new Color(0.2f, 0.6f, 1f);
        // Start goes once to every component that has such a method, before the first Update.
        gameObject.SendMessage("Start");
        for (int frame = 0; frame < 5; frame++)
        {
            // Waits 100 ms before each Update, so the five frames span about half a second of
            // wall-clock time.
            System.Threading.Thread.Sleep(100);
            gameObject.SendMessage("Update");
            Console.WriteLine($"frame {frame}: position {gameObject.transform.position}");
        }
        Console.WriteLine("material colour " + gameObject.GetComponent<Renderer>().material.color);
        return 0;
    }

    // Gzip a file through FMZipCore and back.
    static int Zip(string path)
    {
        byte[] input = File.ReadAllBytes(path);
        byte[] compressed = FMZipCore.Compress(input, FMZipCompressionLevel.Z_DEFAULT_COMPRESSION);
        byte[] output = FMZipCore.Decompress(compressed);
        // A null result from either call prints as 0 bytes and makes equal false instead of
        // throwing.
        Console.WriteLine($"{path}: {input.Length} bytes, compressed {compressed?.Length ?? 0} bytes, decompressed {output?.Length ?? 0} bytes, equal: {output != null && output.SequenceEqual(input)}");
        return 0;
    }

    // A generated picture to a JPEG file with FMEncodeToJPEG, then back to YUV with FMJPEGDecoder.
    static int Jpeg(string path)
    {
        const int width = 320, height = 240;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // The ring is centred at (160, 120) with radius 80 and is 24 pixels wide. Pixel
                // (240, 120) lies at distance 80 and is drawn (255, 220, 0). Pixel (0, 0) lies at
                // distance 200 and gets the gradient (0, 0, 160).
                bool ring = Math.Abs(Math.Sqrt((x - 160) * (x - 160) + (y - 120) * (y - 120)) - 80) < 12;
                // Outside the ring, red rises with x and green with y. Integer division keeps them
                // below 255: x = 319 gives 319 * 255 / 320 = 254.
                pixels[i] = (byte)(ring ? 255 : x * 255 / width);
                pixels[i + 1] = (byte)(ring ? 220 : y * 255 / height);
                pixels[i + 2] = (byte)(ring ? 0 : 160);
                pixels[i + 3] = 255;
            }
        // RGBA32 needs 320 * 240 * 4 = 307200 bytes, exactly the array's size; a shorter array
        // makes LoadRawTextureData throw.
        texture.LoadRawTextureData(pixels);
        byte[] jpeg = texture.FMEncodeToJPEG(false, 90);
        File.WriteAllBytes(path, jpeg);
        Console.WriteLine($"{path}: {jpeg.Length} bytes");

        FMJPEGCore.FMJPEGDecoder decoder = FMJPEGCore.CreateDecoder(false);
        decoder.Open(frame => Console.WriteLine($"decoded: {frame.Width} x {frame.Height}, {frame.ChromaSubsampling}, {frame.YUVLayout}"), 1);
        decoder.Decode(jpeg, false);
        decoder.Dispose();
        return 0;
    }

    // Planar 4:2:0 of a gradient that moves with the frame number.
    static byte[] MovingGradient(int width, int height, int frame)
    {
        // Planar 4:2:0 is a full-size luma plane plus two quarter-size chroma planes: for 160 x
        // 120 that is 19200 + 4800 + 4800 = 28800 bytes.
        var yuv = new byte[width * height * 3 / 2];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                yuv[y * width + x] = (byte)(16 + (x * 2 + y + frame * 6) % 220);
        // Both chroma planes (width * height / 2 bytes after the luma plane) are set to 128, the
        // neutral value, so the picture is grey.
        Array.Fill(yuv, (byte)128, width * height, width * height / 2);
        return yuv;
    }

    // A few generated frames through FMVPXCore's encoder and decoder, one frame a host tick.
    static int Vpx(FMMediaVPXVersion version)
    {
        const int width = 160, height = 120, fps = 30;
        FMVPXCore.FMVPXEncoder encoder = FMVPXCore.CreateFMVPXEncoder(version);
        FMVPXCore.FMVPXDecoder decoder = FMVPXCore.CreateFMVPXDecoder();
        // The decoder is opened before the encoder because the encoder's callback hands each frame
        // straight to decoder.Decode.
        decoder.Open(width, height, 1, version, frame => Console.WriteLine($"  decoded {frame.Width} x {frame.Height}, {frame.ChromaSubsampling}"), 1);
        encoder.Open(width, height, fps, FMMediaCore.GetVPXBitrate(width, height, fps, 0.5f, version), FMChromaSubsampling.Subsampling420, 5,
            (int)FMMediaMotionEstimationLevel.Balanced, 1, 2, version, frame =>
            {
                bool key = version == FMMediaVPXVersion.VP8 ? FMVPXCore.IsVP8Keyframe(frame, out _, out _) : FMVPXCore.IsVP9Keyframe(frame, out _, out _);
                Console.WriteLine($"{version} frame: {frame.Length} bytes, keyframe: {key}");
                decoder.Decode(frame, false);
            }, 1);
        for (int index = 0; index < 8; index++)
        {
            encoder.Encode(MovingGradient(width, height, index), false);
            // 1000 / 30 is 33 ms in integer division, so the eight frames are fed at roughly the
            // given frame rate.
            System.Threading.Thread.Sleep(1000 / fps);
        }
        // The encoder is disposed first, as its callback still calls into the decoder.
        encoder.Dispose();
        decoder.Dispose();
        return 0;
    }

    // A few generated frames through FMAOMCore's encoder and decoder, one frame a host tick.
    static int Aom()
    {
        const int width = 160, height = 120, fps = 30;
        FMAOMCore.FMAOMEncoder encoder = FMAOMCore.CreateFMAOMEncoder();
        FMAOMCore.FMAOMDecoder decoder = FMAOMCore.CreateFMAOMDecoder();
        decoder.Open(width, height, 1, frame => Console.WriteLine($"  decoded {frame.Width} x {frame.Height}, {frame.ChromaSubsampling}"), 1);
        encoder.Open(width, height, fps, FMMediaCore.GetAV1Bitrate(width, height, fps, 0.5f), FMChromaSubsampling.Subsampling420, 5,
            (int)FMMediaMotionEstimationLevel.Balanced, 1, 2, frame =>
            {
                Console.WriteLine($"AV1 frame: {frame.Length} bytes, keyframe: {FMAOMCore.IsAV1Keyframe(frame, out _, out _)}");
                decoder.Decode(frame, false);
            }, 1);
        for (int index = 0; index < 8; index++)
        {
            encoder.Encode(MovingGradient(width, height, index), false);
            System.Threading.Thread.Sleep(1000 / fps);
        }
        encoder.Dispose();
        decoder.Dispose();
        return 0;
    }

    // Half a second of a 440 Hz tone, 16 kHz mono, through FMOPUSCore in 20 ms frames.
    static int Opus()
    {
        const int sampleRate = 16000;
        int frameSize = FMOPUSCore.GetFrameSize(sampleRate);
        // 16000 bytes hold 8000 16-bit samples, half a second at 16 kHz.
        var tone = new byte[sampleRate];
        for (int i = 0; i < tone.Length / 2; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(16000 * Math.Sin(2 * Math.PI * 440 * i / sampleRate)));

        FMOPUSCore.FMOPUSDecoder decoder = FMOPUSCore.CreateDecoder();
        // Opened before the encoder, since every packet the encoder emits is decoded at once
        // inside its callback.
        decoder.Open(sampleRate, 1, pcm => Console.WriteLine($"  decoded {pcm.Length / 2} samples"), 1);
        FMOPUSCore.FMOPUSEncoder encoder = FMOPUSCore.CreateEncoder();
        encoder.Open(sampleRate, 1, FMOPUSCore.StreamMode.Voip, FMOPUSCore.GetMaxPacketSize(), packet =>
        {
            Console.WriteLine($"opus packet: {packet.Length} bytes");
            decoder.Decode(packet, frameSize, 16, false, false);
        }, 1);
        // The frame count is the tone's bytes over one frame's bytes, with integer division
        // dropping any partial frame. If GetFrameSize gives 320 samples, a mono 16-bit frame is
        // 640 bytes and 16000 / 640 = 25 frames.
        encoder.Encode(tone, tone.Length / FMOPUSCore.GetFrameByteCount(frameSize, 1, 16), 16, false, false);
        encoder.Dispose();
        decoder.Dispose();
        return 0;
    }

    // One frame of the X display's first screen through FMDesktop, asked for once a host tick.
    static int Desktop()
    {
        var desktop = new FMDesktop(0, true, false);
        // Up to 200 tries with 10 ms sleeps, about two seconds, before giving up.
        for (int tick = 0; tick < 200; tick++)
        {
            desktop.RequestUpdate(false);
            // .Result blocks until the update task finishes; a frame only counts when its width is
            // above zero.
            if (desktop.UpdateFrameTask().Result && desktop.GetFrameWidth() > 0)
            {
                byte[] bgra = desktop.GetTextureFrame().GetRawTextureData();
                Console.WriteLine($"frame {desktop.GetFrameWidth()} x {desktop.GetFrameHeight()} at origin {desktop.GetFrameOrigin()}, first pixel BGRA {bgra[0]},{bgra[1]},{bgra[2]},{bgra[3]}");
                desktop.Close();
                return 0;
            }
            System.Threading.Thread.Sleep(10);
        }
        Console.WriteLine("no frame: is there an X display at DISPLAY?");
        desktop.Close();
        return 1;
    }

    // The codec list that FMMediaCore asks the native library for, and the flags it sets.
    static int Codecs()
    {
        // Trailing NUL characters in the returned string are cut before printing.
        Console.Write(FMMediaCore.GetAllMFCodecsAsync().Result.TrimEnd('\0'));
        Console.WriteLine($"native encoders: VP8 {FMMediaCore.GetNativeEncoder_VP8()}, VP9 {FMMediaCore.GetNativeEncoder_VP9()}, AV1 {FMMediaCore.GetNativeEncoder_AV1()}, AVC {FMMediaCore.GetNativeEncoder_AVC()}");
        Console.WriteLine($"native decoders: VP8 {FMMediaCore.GetNativeDecoder_VP8()}, VP9 {FMMediaCore.GetNativeDecoder_VP9()}, AV1 {FMMediaCore.GetNativeDecoder_AV1()}, AVC {FMMediaCore.GetNativeDecoder_AVC()}");
        return 0;
    }

    // A generated texture to YUV bytes with FMYUVEncoder, and the bytes back with FMYUVDecoder.
    static int Yuv()
    {
        const int width = 64, height = 32;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var pixels = new byte[width * height * 4];
        // Every fourth byte is alpha 255; the others take i * 3 cut to a byte, so i = 100 gives
        // 300 - 256 = 44.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : i * 3);
        texture.LoadRawTextureData(pixels);

        var encoder = new FMYUVEncoder();
        var decoder = new FMYUVDecoder();
        encoder.Encode(texture, width, height, FMYUVLayout.Planar, FMChromaSubsampling.Subsampling420, false, 0, (bytes, index) =>
        {
            Console.WriteLine($"encoded {bytes.Length} bytes (frame {index})");
            var frame = new FMFrameData { Width = width, Height = height, YUVData = bytes[..(width * height * 3)], YUVLayout = FMYUVLayout.Planar, ChromaSubsampling = FMChromaSubsampling.Subsampling420 };
            decoder.Decode(frame, FMYUVLayout.Planar, rgb => Console.WriteLine($"decoded texture {rgb.width} x {rgb.height}"), true);
        });
        encoder.Dispose();
        decoder.Dispose();
        return 0;
    }
}
