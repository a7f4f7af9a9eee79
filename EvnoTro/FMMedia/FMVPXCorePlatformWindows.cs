/*
 * Binds the libfmmedia native VPX encoder and decoder through P/Invoke and wraps each in a class
 * that queues frames and calls back with results. The encoder queues raw YUV frames and runs one
 * encode at a time behind the Encoding flag. It copies the native output into a byte array, can
 * append a four-byte width and height suffix, and passes the array to the callback. The decoder
 * queues incoming packets, decodes the ones present when a run starts, and passes on only the last
 * as an FMFrameData whose pixels sit in a shared native buffer. Both classes must be opened before
 * use. Dispose is synchronized with the per-frame encode and decode methods, and afterwards frames
 * are answered with null or empty results.
 */
using static EvnoTro.FMYUVCore;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
//------------------------------
using FMMarshal = EvnoTro.FMCoreTools.FMMarshal;

namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Only the native bindings are static; each encoder or decoder instance holds its own handle,
    /// queues and buffers.
    /// </summary>
    public class FMVPXCorePlatformWindows
    {
        /// <summary>
        /// Every DllImport below binds to this one library name with the Cdecl convention, so the
        /// native exports must use C linkage and cdecl.
        /// </summary>
        const string libName = "libfmmedia";

        // Logging
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_encoder_setLogBuffer(IntPtr encoder, IntPtr logPtr, int logSize);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_setLogBuffer(IntPtr decoder, IntPtr logPtr, int logSize);
        // VPXEncoder
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpxmf_encoder_create(int width, int height, int fps, int bitrate, int keyframeInterval, int vpxVersion, int useHardwareAcceleration);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_encoder_open(IntPtr encoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpxmf_encoder_close(IntPtr encoder);
        /// <summary>
        /// Returns the encoded byte count as a UIntPtr and writes the encoded data into the
        /// caller's vpxFrame buffer.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr fmvpxmf_encoder_encode(IntPtr encoder, IntPtr yuvData, int width, int height, float timestamp, IntPtr vpxFrame);
        // VPXDecoder
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpxmf_decoder_create(int width, int height, int vpxVersion);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_open(IntPtr encoder, IntPtr logBuffer);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpxmf_decoder_close(IntPtr encoder);
        /// <summary>
        /// Writes the decoded picture into yuvBuffer, bounded by yuvBufferSize; the getOutput calls
        /// below then describe that picture.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr fmvpxmf_decoder_decode(IntPtr decoder, IntPtr encodedData, int encodedSize, IntPtr yuvBuffer, int yuvBufferSize);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr fmvpxmf_decoder_inputBuffer(IntPtr decoder, IntPtr encodedData, int encodedSize);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr fmvpxmf_decoder_outputBuffer(IntPtr decoder, IntPtr yuvBuffer, int yuvBufferSize, long timeoutUS);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getWidth(IntPtr decoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getHeight(IntPtr decoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getOutputWidth(IntPtr decoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getOutputHeight(IntPtr decoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getOutputColorFormat(IntPtr decoder);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpxmf_decoder_getOutputStride(IntPtr decoder);

        #region FMVPXEncoder
        public class FMVPXEncoder : FMVPXCore.FMVPXEncoder
        {
            private CancellationTokenSource cancellationTokenSource_global;
            IntPtr encoder = IntPtr.Zero;

            /// <summary>
            /// Reads the token source, so it is valid only after Open has called
            /// InitAsyncTokenSource.
            /// </summary>
            bool stoppedOrCancelled() { return cancellationTokenSource_global.IsCancellationRequested; }
            void InitAsyncTokenSource() { cancellationTokenSource_global = new CancellationTokenSource(); }

            void StopAllAsync()
            {
                // Cancels at most once; before Open the source is null and nothing happens.
                if (cancellationTokenSource_global != null) if (!cancellationTokenSource_global.IsCancellationRequested) cancellationTokenSource_global.Cancel();
            }

            /// <summary>
            /// Synchronized locks on this instance, so Dispose and EncodeYUVToFrameTask never run
            /// at the same time.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                // A second call returns at once, so the native close and the frees happen only
                // once.
                if (disposed) return;
                disposed = true;
                try
                {
                    StopAllAsync();

                    if (encoder != IntPtr.Zero)
                    {
                        fmvpxmf_encoder_close(encoder);
                        // The handle is zeroed under the lock, so no later encode can pass a
                        // closed handle to the native library.
                        encoder = IntPtr.Zero;
                    }

                    AppendQueueInputYUV.Clear();
                    AppendQueueOutputFrame.Clear();
                    GlobalPointerDispose();
                }
                finally
                {
                    // Placed in finally so finalization is suppressed even if closing or freeing
                    // throws.
                    GC.SuppressFinalize(this);
                }
            }
            public override void Release() { }
            public override void Close() { Dispose(); }

            public override bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMYUVCore.FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, FMMediaVPXVersion vpxVersion, Action<byte[]> inputCallback, ushort inputLabel)
            {
                VPXVersion = vpxVersion;
                ChromaSubsampling = inputChromaSubsampling;
                Label = inputLabel;
                CallbackAction = inputCallback;
                Width = inputWidth;
                Height = inputHeight;
                Framerate = inputFramerate;
                Bitrate = inputBitrate;
                // Kilobits per second, rounded up, for the log line only; e.g. 2,500,500 bps gives
                // 2501, while the native encoder receives the raw Bitrate.
                var bitrateKbps = (int)Mathf.Ceil(Bitrate / 1000.0f);
                InitAsyncTokenSource();
                bool result = false;

                // Clamped between 1 and half the logical processor count, e.g. 12 requested on 8
                // processors gives 4.
                threadCount = Mathf.Clamp(threadCount, 1, SystemInfo.processorCount / 2);
                encoder = fmvpxmf_encoder_create(inputWidth, inputHeight, inputFramerate, inputBitrate, maxKeyframeInterval, (int)vpxVersion, 1);
                // The log buffer is allocated once and kept across later Open calls on the same
                // instance.
                if (logPtr == IntPtr.Zero) logPtr = FMMarshal.AllocHGlobal(logSize);
                fmvpxmf_encoder_setLogBuffer(encoder, logPtr, logSize);
                int retOpen = fmvpxmf_encoder_open(encoder);
                Debug.Log("LOG: " + GetLogString());
                // Open succeeds only with a non-zero handle and a zero return from the native
                // open.
                if (encoder != IntPtr.Zero && retOpen == 0) result = true;

                Debug.Log($"FMLOG: {vpxVersion} Encoder Open(MediaFoundation) result: " + retOpen + " | " + inputWidth + " x " + inputHeight + " | bitrate(kbps): " + bitrateKbps + " | thread used: " + threadCount + " | keyFrameInterval: " + maxKeyframeInterval);

                Ready = result;
                return result;
            }

            public override void Encode(byte[] inputRawData, bool asyncMode)
            {
                if (inputRawData == null) return;
                EncodeYUVToFrame(inputRawData, asyncMode);
            }

            public void EncodeYUVToFrame(byte[] inputYUV, bool asyncMode)
            {
                // While GetYUVCount reports two or more, the new frame is not queued.
                if (GetYUVCount() < 2) EnqueueYUV(inputYUV);
                // The Encoding flag lets one encode run at a time; a call made during a run only
                // queues its frame, which a later call picks up. In async mode the encode runs on
                // the thread pool and this call returns at once.
                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode) Task.Run(() => { EncodeYUVToFrameTask(GetTheLatestYUV()); });
                    else EncodeYUVToFrameTask(GetTheLatestYUV());
                }
            }

            // Synchronized with Dispose, so the encoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void EncodeYUVToFrameTask(FMFrameData inputYUV)
            {
                // A frame that reaches the task after Dispose is not encoded.
                if (disposed) { Encoding = false; Callback(null); return; }
                GlobalPointerAllocation(inputYUV.YUVData.Length);
                byte[] FrameBytes = null;
                try
                {
                    global_yuvPtr = FMCoreTools.ConvertToIntPtr(inputYUV.YUVData, global_yuvPtr);
                    int encodedSize = (int)fmvpxmf_encoder_encode(encoder, global_yuvPtr, Width, Height, inputYUV.Timestamp, global_framePtr);
                    // Four extra bytes are counted so the copied array has room for the size
                    // suffix; the copy reads those four bytes from the native buffer and they are
                    // overwritten below.
                    if (IncludeFMSuffix && encodedSize > 0) encodedSize += 4;
                    // With no encoded bytes FrameBytes stays null, and the callback then receives
                    // null instead of a frame.
                    if (global_framePtr != IntPtr.Zero && encodedSize > 0) FrameBytes = FMCoreTools.ConvertToByteArray(global_framePtr, encodedSize);
                    if (IncludeFMSuffix && FrameBytes != null)
                    {
                        // Width and height are stored as 16-bit values in BitConverter order,
                        // which is little-endian on x86 and x64; e.g. 1920 x 1080 ends the array
                        // with bytes 80 07 38 04.
                        byte[] wb = BitConverter.GetBytes((UInt16)Width);
                        byte[] hb = BitConverter.GetBytes((UInt16)Height);
                        FrameBytes[FrameBytes.Length - 4] = wb[0];
                        FrameBytes[FrameBytes.Length - 3] = wb[1];
                        FrameBytes[FrameBytes.Length - 2] = hb[0];
                        FrameBytes[FrameBytes.Length - 1] = hb[1];
                    }
                }
                catch { }
                // Encoding is cleared before the callback, so a callback that encodes again can
                // start a new run; exceptions above were swallowed, so the callback always runs.
                Encoding = false;
                Callback(FrameBytes);
            }

        }

        #endregion FMVPXEncoder

        #region FMVPXDecoder
        public class FMVPXDecoder : FMVPXCore.FMVPXDecoder
        {
            private CancellationTokenSource cancellationTokenSource_global;
            IntPtr decoder = IntPtr.Zero;

            /// <summary>
            /// Valid only after Open; DecodeFrameToYUVAsync calls it only once the decoder handle
            /// is non-zero, which requires Open.
            /// </summary>
            bool stoppedOrCancelled() { return cancellationTokenSource_global.IsCancellationRequested; }
            void InitAsyncTokenSource() { cancellationTokenSource_global = new CancellationTokenSource(); }

            void StopAllAsync()
            {
                if (cancellationTokenSource_global != null) if (!cancellationTokenSource_global.IsCancellationRequested) cancellationTokenSource_global.Cancel();
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    StopAllAsync();

                    if (decoder != IntPtr.Zero)
                    {
                        fmvpxmf_decoder_close(decoder);
                        decoder = IntPtr.Zero;
                    }

                    // Packets still queued, including any left by a cancelled run, are dropped
                    // here.
                    AppendQueueInputFrameBuffer.Clear();
                    GlobalPointerDispose();
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
            public override void Release() { }
            public override void Close() { Dispose(); }

            public override bool Open(int inputWidth, int inputHeight, int threadCount, FMMediaVPXVersion vpxVersion, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                VPXVersion = vpxVersion;
                Label = inputLabel;
                CallbackAction = inputCallback;
                Width = inputWidth;
                Height = inputHeight;
                InitAsyncTokenSource();
                bool result = false;

                decoder = fmvpxmf_decoder_create(inputWidth, inputHeight, (int)vpxVersion);
                // This 1024-byte log buffer is local to Open and is freed once it is read.
                IntPtr _logPtr = FMMarshal.AllocHGlobal(1024);
                // Unlike the encoder, the decoder receives its log buffer in the native open call
                // itself.
                int retOpen = fmvpxmf_decoder_open(decoder, _logPtr);
                byte[] _log = FMCoreTools.ConvertToByteArray(_logPtr, 1024);
                FMMarshal.FreeHGlobal(_logPtr);
                string logString = System.Text.Encoding.UTF8.GetString(_log);
                Debug.Log("LOG: " + logString);
                // Open succeeds only with a non-zero handle and a zero return from the native
                // open.
                if (decoder != IntPtr.Zero && retOpen == 0) result = true;

                Debug.Log($"FMLOG: {vpxVersion} Decoder Open(NDKMediaCodec) result: " + retOpen + " | " + inputWidth + " x " + inputHeight + " | thread used: " + threadCount);

                Ready = result;
                return result;
            }

            public override void Decode(byte[] inputFrameData, bool asyncMode)
            {
                if (inputFrameData == null) return;
                DecodeFrameToYUVAsync(inputFrameData, asyncMode);
            }

            public async void DecodeFrameToYUVAsync(byte[] inputFrameData, bool asyncMode)
            {
                // A zero handle means Open failed or was never called, or Dispose has run; the
                // packet is then ignored and not queued.
                if (decoder == IntPtr.Zero) return;
                // Every packet is queued, with no limit, even while a run is active.
                AppendQueueInputFrameBuffer.Enqueue(inputFrameData);
                if (!Decoding)
                {
                    Decoding = true;
                    // The count is taken once, so packets queued during this run stay queued until
                    // a later Decode call starts a new run.
                    int _count = GetFrameCount();
                    FMFrameData _frame = new FMFrameData();

                    if (asyncMode)
                    {
                        _frame = await Task.Run(() =>
                        {
                            while (_count > 0 && !stoppedOrCancelled())
                            {
                                _count--;
                                if (AppendQueueInputFrameBuffer.TryDequeue(out byte[] _frameBuffer))
                                {
                                    // Earlier packets still pass through the native decoder, since
                                    // VPX inter frames are predicted from earlier decoded ones;
                                    // only their output frames are disposed. E.g. with three
                                    // queued, the first two are decoded and disposed and the third
                                    // is returned.
                                    if (_count > 0) DecodeFrameToYUV(_frameBuffer).Dispose();
                                    else return DecodeFrameToYUV(_frameBuffer);
                                }
                            }
                            // Null when cancellation stops the loop before the last packet, or
                            // when no packet could be dequeued.
                            return null;
                        });
                    }
                    else
                    {
                        while (_count > 0 && !stoppedOrCancelled())
                        {
                            _count--;
                            if (AppendQueueInputFrameBuffer.TryDequeue(out byte[] _frameBuffer))
                            {
                                if (_count > 0) DecodeFrameToYUV(_frameBuffer).Dispose();
                                else _frame = DecodeFrameToYUV(_frameBuffer);
                            }
                            // Synchronous mode still waits a tick after each packet, so the caller
                            // regains control at the first wait and the callback comes later.
                            await FMCoreTools.AsyncTask.Delay(1);
                        }
                    }
                    // Callback runs before Decoding is cleared, so a Decode call made from within
                    // it only queues its packet.
                    Callback(_frame);
                    Decoding = false;
                }
                await FMCoreTools.AsyncTask.Yield();
            }

            // Synchronized with Dispose, so the decoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public FMFrameData DecodeFrameToYUV(byte[] frameData)
            {
                // A frame that reaches the decoder after Dispose is not decoded.
                if (disposed) return new FMFrameData();
                // Three bytes per pixel of the opened size, e.g. 640 x 480 gives 921,600 bytes,
                // more than the 460,800 a 4:2:0 NV12 picture needs.
                int yuvSize = Width * Height * 3;
                GlobalPointerAllocation(yuvSize);
                FMFrameData _frame = new FMFrameData();
                try
                {
                    // The packet is copied into native memory because the decoder reads from an
                    // unmanaged pointer.
                    global_framePtr = FMCoreTools.ConvertToIntPtr(frameData, global_framePtr);
                    // The frame borrows the shared global_yuvPtr instead of getting its own copy,
                    // so its pixels must be read before the next DecodeFrameToYUV call writes that
                    // buffer again.
                    _frame.YUVPtr = global_yuvPtr;
                    _frame.ProtectYUVPtr = true;
                    int _size = frameData.Length;
                    // The four trailing size bytes the encoder appends are excluded, e.g. a
                    // 1,004-byte packet is decoded as 1,000 bytes.
                    if (IncludeFMSuffix) _size -= 4;
                    var pts = (UInt64)fmvpxmf_decoder_decode(decoder, global_framePtr, _size, global_yuvPtr, yuvSize);
                    if (yuvSize > 0)
                    {
                        // Layout, size and stride are read back from the decoder rather than taken
                        // from the opened size; code 21 selects NV21, any other code NV12, and
                        // subsampling is always reported as 4:2:0.
                        _frame.YUVLayout = fmvpxmf_decoder_getOutputColorFormat(decoder) == 21 ? FMYUVCore.FMYUVLayout.NV21 : FMYUVCore.FMYUVLayout.NV12;
                        _frame.Width = fmvpxmf_decoder_getOutputWidth(decoder);
                        _frame.Height = fmvpxmf_decoder_getOutputHeight(decoder);
                        _frame.Stride = fmvpxmf_decoder_getOutputStride(decoder);
                        _frame.ChromaSubsampling = FMYUVCore.FMChromaSubsampling.Subsampling420;
                        _frame.YUVPtrLength = yuvSize;
                    }
                    else _frame.Dispose();
                }
                catch { _frame.Dispose(); }

                // After a failure the returned frame has already been disposed, so callers get a
                // disposed frame rather than null.
                return _frame;
            }

        }
        #endregion FMVPXDecoder
    }
}
