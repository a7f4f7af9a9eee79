/*
 * Enumerations of media capture, encoding and preview settings; several store their quantity as
 * the member's value, so a cast gives it directly, e.g.
 * (int)FMMediaAudioSampleRate.SampleRate48000Hz is 48000.
 */
using System;
using UnityEngine;

namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Values double from 1 to 16, so the cast value is the thread count.
    /// </summary>
    public enum FMMediaThreadCount
    {
        Single = 1,
        Dual = 2,
        Quad = 4,
        Octa = 8,
        Max = 16,
    }

    public enum FMMediaAudioSampleRate
    {
        SampleRate8000Hz = 8000,
        SampleRate16000Hz = 16000,
        SampleRate24000Hz = 24000,
        SampleRate48000Hz = 48000,
    }

    /// <summary>
    /// Each value is the frame length in milliseconds.
    /// </summary>
    public enum FMMediaAudioFrameDuration
    {
        Frame20ms = 20,
    }

    public enum FMMediaCubemapSampleRate
    {
        VeryHigh = 4096,
        High = 2048,
        Medium = 1024,
        Low = 512,
        Minimum = 256,
    }

    public enum FMMediaFramePreviewType
    {
        None = 0,
        RawImage = 1,
        MeshRenderer = 2,
    }

    public enum FMMediaFramePreviewSource
    {
        RawFrame = 0,
        Buffered = 1,
    }

    public enum FMMediaCaptureMode
    {
        RenderCam = 0,
        MainCam = 1,
        FullScreen = 2,
        Desktop = 3
    }

    public enum FMMediaEncodingPassCount
    {
        SinglePass = 1,
        DoublePass = 2,
        TriplePass = 3,
    }

    public enum FMMediaCompressionMode
    {
        OptimizeForLatency = 0,
        OptimizeForSize = 1,
    }

    /// <summary>
    /// Values rise in steps of 4 from 0 to 16.
    /// </summary>
    public enum FMMediaMotionEstimationLevel
    {
        MaxQuality = 0,
        HighQuality = 4,
        Balanced = 8,
        HighSpeed = 12,
        MaxSpeed = 16
    }

    public enum FMMediaVPXVersion
    {
        VP8 = 8,
        VP9 = 9,
    }

    /// <summary>
    /// Formats are grouped by tens, each FM-prefixed member one above its plain one, e.g. MJPEG 10
    /// and FMMJPEG 11.
    /// </summary>
    public enum FMMediaFrameFormat
    {
        RGBA = 0,
        YUV = 1,

        MJPEG = 10,
        VPX = 20,
        AV1 = 30,

        FMMJPEG = 11,
        FMVPX = 21,
        FMAV1 = 31
    }

    /// <summary>
    /// Stored as a byte, so values span 0 to 255; EndOfStream takes the top value.
    /// </summary>
    public enum FMMediaType : byte
    {
        Audio = 0,
        Video = 1,
        EndOfStream = 255
    }
}
