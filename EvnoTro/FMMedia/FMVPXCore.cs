using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using static EvnoTro.FMCoreTools;

namespace EvnoTro.FMMedia
{
    /// <summary>Video Encoder/Decoder(libvpx) to encode RGB or YUV to VP8 or VP9 Frame and convert back to YUV. This version is RGB-Free.</summary>
    public static class FMVPXCore
    {
        /// <summary>Timer for benchmark</summary>
        public static float timerStart;
        /// <summary>Benchmark Number of encoded frames.</summary>
        public static int encodedFrames;
        /// <summary>Benchmark Number of decoded frames.</summary>
        public static int decodedFrames;

        /// <summary>Determines whether the provided VP8 frame data represents a keyframe.</summary>
        /// <param name="frame">The byte array containing the VP8 frame data to check.</param>
        /// <param name="width">When this method returns, contains the width of the keyframe if it is a keyframe; otherwise, 0.</param>
        /// <param name="height">When this method returns, contains the height of the keyframe if it is a keyframe; otherwise, 0.</param>
        /// <returns>True if the frame is a keyframe; otherwise, false.</returns>
        public static bool IsVP8Keyframe(byte[] frame, out int width, out int height)
        {
            width = height = 0;

            // Check if the frame has enough data
            if (frame == null || frame.Length < 10)
                return false;

            // Check if the frame is a keyframe by examining the first byte (frame type)
            if ((frame[0] & 0x01) != 0) // Frame type bit is set to 0 for keyframe
                return false;

            // Check the start code bytes (3-5)
            if (frame[3] != 0x9D || frame[4] != 0x01 || frame[5] != 0x2A)
                return false;

            // Extract keyframe width and height from bytes 6-9 (16-bit unsigned little-endian)
            width = frame[6] | ((frame[7] & 0x3F) << 8); // 14 bits for width
            height = frame[8] | ((frame[9] & 0x3F) << 8); // 14 bits for height

            return true;
        }

        /// <summary>Determines whether the provided VP9 frame data represents a keyframe.</summary>
        /// <param name="data">The byte array containing the VP9 frame data to check.</param>
        /// <param name="width">When this method returns, contains the width of the keyframe if it is a keyframe; otherwise, 0.</param>
        /// <param name="height">When this method returns, contains the height of the keyframe if it is a keyframe; otherwise, 0.</param>
        /// <returns>True if the frame is a keyframe; otherwise, false.</returns>
        public static bool IsVP9Keyframe(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (data == null || data.Length < 10)
                return false;

            // Check bit 1
            if ((data[0] & 0x02) == 0)
                return false;

            // Check uncompressed header marker (bits 6-7)
            if ((data[0] >> 6) != 2)
                return false;

            // Check profile (bits 4-5): the low bit comes first, at bit 5
            byte low_bit = (byte)((data[0] >> 5) & 1);
            byte high_bit = (byte)((data[0] >> 4) & 1);
            int profile = low_bit | (high_bit << 1);

            // Check frame_type (bit 2)
            if (((data[0] >> 2) & 1) != 0)
                return false;

            // Check show_frame (bit 0)
            if ((data[0] & 0x01) != 0)
                return false;

            int offset = 1;

            // Skip reserved bit for profile 3
            if (profile == 3)
                offset++;

            // Check sync code (3 bytes: 0x49, 0x83, 0x42)
            if (profile < 3)
            {
                if (data.Length < offset + 3)
                    return false;
                if (data[offset] != 0x49 || data[offset + 1] != 0x83 || data[offset + 2] != 0x42)
                    return false;
            }
            offset += 3;

            // Check frame size (16-bit width and height, each less one), which follows the colour
            // config: a bit-depth bit from profile 2, a 3-bit colour space, then unless it is RGB
            // (7) a range bit, and for profiles 1 and 3 two subsampling bits and a reserved bit
            // (only the reserved bit for RGB).
            if (data.Length < offset + 5)
                return false;

            int bit = offset * 8;
            Func<int, int> readBits = count => { int value = 0; for (; count > 0; count--, bit++) value = (value << 1) | ((data[bit >> 3] >> (7 - (bit & 7))) & 1); return value; };
            if (profile >= 2) readBits(1);
            bool oddProfile = profile == 1 || profile == 3;
            if (readBits(3) != 7) readBits(oddProfile ? 4 : 1);
            else if (oddProfile) readBits(1);
            int widthRaw = readBits(16);
            int heightRaw = readBits(16);

            // Store the width and height
            width = widthRaw + 1;
            height = heightRaw + 1;

            return true;
        }

        /// <summary>Create a VP8 or VP9 encoder using software or hardware acceleration for VP9, VP8 only support software.</summary>
        public static FMVPXEncoder CreateFMVPXEncoder(FMMediaVPXVersion vpxVersion, bool useHardwareAcceleration = false)
        {
            if (useHardwareAcceleration && vpxVersion == FMMediaVPXVersion.VP9)
            {
#if UNITY_STANDALONE_WIN
                return new FMVPXCorePlatformWindows.FMVPXEncoder();
#elif UNITY_ANDROID
                return new FMVPXCorePlatformAndroidMC.FMVPXEncoder();
#else
                return new FMVPXCorePlatformCommon.FMVPXEncoder();
#endif
            }
            return new FMVPXCorePlatformCommon.FMVPXEncoder();
        }

        /// <summary>Create a VP8 or VP9 decoder, currently using software decoding only.</summary>
        public static FMVPXDecoder CreateFMVPXDecoder(bool useHardwareAcceleration = false)
        {
            return new FMVPXCorePlatformCommon.FMVPXDecoder();
        }

        /// <summary> Video encoder based on libvpx to encode RGB or YUV to VP8 or VP9 Frame. This version is RGB-Free.</summary>
        public class FMVPXEncoder : IDisposable
        {
            // ------------------------------ INTERNAL ------------------------------

            internal long _disposed = 0;
            /// <summary>Thread safe</summary>
            internal bool disposed { get => Interlocked.Read(ref _disposed) == 1; set => Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }

            ~FMVPXEncoder()
            {
                Dispose();
            }

            /// <summary>Disposes the encoder along with any dependent objects.</summary>
            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                // Disposes of the encoder along with any dependent objects.
                Dispose();
            }

            /// <summary>Append a 4 bytes suffix holding the width and height of each frame</summary>
            public bool IncludeFMSuffix = true;

            /// <summary>Optional for your reference</summary>
            public ushort Label = 1001;

            /// <summary>VP8 (size optimized) or VP9 (quality optimized)</summary>
            public FMMediaVPXVersion VPXVersion = FMMediaVPXVersion.VP8;

            /// <summary>CallbackAction to send back frame after encoding</summary>
            public Action<byte[]> CallbackAction;

            /// <summary>The encoder has been initialized and the input has passed validation</summary>
            public bool Ready;

            /// <summary>The width of input YUV data, in pixels.</summary>
            public int Width;

            /// <summary>The height of input YUV data, in pixels.</summary>
            public int Height;

            /// <summary>Framerate: E.g. 30 = 30fps.</summary>
            public int Framerate;

            /// <summary>Bitrate: Optimal value  = width * height * (fps/30f) * 2. For example: 1280 * 720 * 1 * 2 = 1843200bps or 1.8mbps.</summary>
            public int Bitrate;

            /// <summary>Subsmaple of the output, basically you can send frame in YUV 444/422/420 to achieve better quality</summary>
            public FMYUVCore.FMChromaSubsampling ChromaSubsampling = FMYUVCore.FMChromaSubsampling.Subsampling420;

            internal int global_yuvSize = 0;

            internal nint global_yuvPtr = IntPtr.Zero;
            internal nint global_framePtr = IntPtr.Zero;
            internal nint logPtr = IntPtr.Zero;
            internal int logSize = 8192;

            /// <summary>Whether the next timestamp is the first one</summary>
            private bool firstTimestamp = true;

            internal int firstFrameTimestampTickCount = 0;

            internal float _lastTimestamp = 0;

            internal ConcurrentQueue<FMFrameData> AppendQueueInputYUV = new();
            internal ConcurrentQueue<byte[]> AppendQueueOutputFrame = new();

            internal long _Encoding;
            /// <summary>Thread safe: FMVPXCore.FMVPXEncoder</summary>
            internal bool Encoding { get => Interlocked.Read(ref _Encoding) == 1; set => Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); }

            /// <summary>Timestamp in seconds to be applied to the frame</summary>
            internal float getTimestamp()
            {
                if (firstTimestamp)
                {
                    firstTimestamp = false;
                    firstFrameTimestampTickCount = Environment.TickCount;
                    return 0f;
                }
                return EnvironmentTickCountDelta(Environment.TickCount, firstFrameTimestampTickCount) / 1000f;
            }

            internal string GetLogString()
            {
                if (logPtr == IntPtr.Zero)
                    return null;
                byte[] _logByte = FMCoreTools.ConvertToByteArray(logPtr, logSize);
                string _logStr = System.Text.Encoding.UTF8.GetString(_logByte);
                Marshal.Copy(new byte[logSize], 0, logPtr, logSize);
                Marshal.WriteByte(logPtr, logSize, 0);
                return _logStr;
            }

            internal void GlobalPointerDispose()
            {
                if (global_framePtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_framePtr);
                }
                if (global_yuvPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr);
                }
                global_framePtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;

                if (disposed)
                {
                    if (logPtr != IntPtr.Zero)
                    {
                        FMCoreTools.FMMarshal.FreeHGlobal(logPtr);
                    }
                    logPtr = IntPtr.Zero;
                }
            }

            internal void GlobalPointerAllocation(int length)
            {
                if (global_yuvSize < length)
                {
                    GlobalPointerDispose();
                    global_yuvSize = length;
                }

                if (global_yuvPtr == IntPtr.Zero)
                {
                    global_yuvPtr = FMCoreTools.FMMarshal.AllocHGlobal(this.global_yuvSize);
                }
                if (global_framePtr == IntPtr.Zero)
                {
                    global_framePtr = FMCoreTools.FMMarshal.AllocHGlobal(this.global_yuvSize);
                }
            }

            /// <summary>Open the video encoder ready for encoding.</summary>
            public virtual bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMYUVCore.FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, FMMediaVPXVersion vpxVersion, Action<byte[]> inputCallback, ushort inputLabel)
            {
                return false;
            }

            /// <summary>To encode YUV into VP8 or VP9.</summary>
            /// <param name="inputRawData">YUV</param>
            /// <param name="asyncMode">Multi-thread/Task operation</param>
            public virtual void Encode(byte[] inputRawData, bool asyncMode)
            {
            }

            /// <summary>This callback function is used to generate the output frame from the encoding process.</summary>
            public void Callback(byte[] frame)
            {
                if (disposed)
                {
                    frame = null;
                    CallbackAction.Invoke(null);
                    return;
                }
                CallbackAction.Invoke(frame);
            }

            /// <summary>Thread safe enqueue frame data (YUV)</summary>
            internal void EnqueueYUV(byte[] inputYUV)
            {
                FMFrameData _fmframedata = new();
                _fmframedata.YUVData = inputYUV;
                _fmframedata.Timestamp = getTimestamp();
                AppendQueueInputYUV.Enqueue(_fmframedata);
            }

            /// <summary>Thread safe get yuv count in queues</summary>
            internal int GetYUVCount()
            {
                return AppendQueueInputYUV.Count;
            }

            /// <summary>Thread safe get latest yuv in queues</summary>
            internal FMFrameData GetTheLatestYUV()
            {
                int _count = AppendQueueInputYUV.Count;
                while (_count > 0)
                {
                    _count--;
                    if (AppendQueueInputYUV.TryDequeue(out FMFrameData _frame))
                    {
                        if (_count > 0)
                        {
                            _frame = null;
                        }
                        else
                        {
                            return _frame;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>Video decoder based on libvpx to decode VP8 or VP9 Frame back to YUV. This version is RGB-Free.</summary>
        public class FMVPXDecoder : IDisposable
        {
            // ------------------------------ INTERNAL ------------------------------

            internal long _disposed = 0;

            /// <summary>Thread safe</summary>
            internal bool disposed { get => Interlocked.Read(ref _disposed) == 1; set => Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }

            ~FMVPXDecoder()
            {
                Dispose();
            }

            /// <summary>Disposes the decoder along with any dependent objects.</summary>
            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                // Disposes of the decoder along with any dependent objects.
                Dispose();
            }

            /// <summary>Expect a 4 bytes suffix holding the width and height of each frame</summary>
            public bool IncludeFMSuffix = true;

            /// <summary>Optional for your reference</summary>
            public ushort Label = 1001;

            /// <summary>VP8 (size optimized) or VP9 (bandwidth/quality optimized)</summary>
            public FMMediaVPXVersion VPXVersion = FMMediaVPXVersion.VP8;

            /// <summary>CallbackAction to send back frame after decoding</summary>
            public Action<FMFrameData> CallbackAction;

            /// <summary>The decoder has been initialized and the input has passed validation</summary>
            public bool Ready;

            /// <summary>The width of input YUV data, in pixels.</summary>
            public int Width;

            /// <summary>The height of input YUV data, in pixels.</summary>
            public int Height;

            /// <summary>The width of output YUV data, in pixels - depending on actual input frame.</summary>
            public int OutputWidth;

            /// <summary>The height of output YUV data, in pixels - depending on actual input frame.</summary>
            public int OutputHeight;

            /// <summary>The stride of output YUV data, in bytes.</summary>
            public int OutputStride;

            internal int global_yuvSize = 0;

            internal nint global_yuvPtr = IntPtr.Zero;
            internal nint global_framePtr = IntPtr.Zero;
            internal nint logPtr = IntPtr.Zero;
            internal int logSize = 8192;

            internal ConcurrentQueue<byte[]> AppendQueueInputFrameBuffer = new();
            internal ConcurrentQueue<FMFrameData> AppendQueueOutputFrame = new();

            internal long _Decoding;
            /// <summary>Thread safe: FMVPXCore.FMVPXDecoder</summary>
            internal bool Decoding { get => Interlocked.Read(ref _Decoding) == 1; set => Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value)); }

            internal string GetLogString()
            {
                if (logPtr == IntPtr.Zero)
                    return null;
                byte[] _logByte = FMCoreTools.ConvertToByteArray(logPtr, logSize);
                string _logStr = System.Text.Encoding.UTF8.GetString(_logByte);
                Marshal.Copy(new byte[logSize], 0, logPtr, logSize);
                Marshal.WriteByte(logPtr, logSize, 0);
                return _logStr;
            }

            internal void GlobalPointerDispose()
            {
                if (global_framePtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_framePtr);
                }
                if (global_yuvPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr);
                }
                global_framePtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;

                if (disposed)
                {
                    if (logPtr != IntPtr.Zero)
                    {
                        FMCoreTools.FMMarshal.FreeHGlobal(logPtr);
                    }
                    logPtr = IntPtr.Zero;
                }
            }

            internal void GlobalPointerAllocation(int length)
            {
                if (global_yuvSize < length)
                {
                    GlobalPointerDispose();
                    global_yuvSize = length;
                }

                if (global_yuvPtr == IntPtr.Zero)
                {
                    global_yuvPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize);
                }
                if (global_framePtr == IntPtr.Zero)
                {
                    global_framePtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize);
                }
            }

            /// <summary>Open the video decoder ready for decoding.</summary>
            public virtual bool Open(int inputWidth, int inputHeight, int threadCount, FMMediaVPXVersion vpxVersion, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                return false;
            }

            /// <summary>To decode VP8 or VP9 frame into YUV.</summary>
            /// <param name="inputFrameData">Frame byte[]</param>
            /// <param name="asyncMode">Multi-thread/Task operation</param>
            public virtual void Decode(byte[] inputFrameData, bool asyncMode)
            {
            }

            /// <summary>This callback function is used to generate the output frame from the decoding process.</summary>
            public void Callback(FMFrameData frameData)
            {
                if (disposed)
                {
                    // A decode cut short by Dispose hands in null.
                    frameData?.Dispose();
                    CallbackAction.Invoke(new FMFrameData());
                    return;
                }

                CallbackAction.Invoke(frameData);
            }

            /// <summary>Thread safe get frame count in queues</summary>
            internal int GetFrameCount()
            {
                return AppendQueueInputFrameBuffer.Count;
            }
        }
    }
}
