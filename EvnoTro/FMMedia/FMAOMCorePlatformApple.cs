/*
 * Wraps a native AV1 encoder and decoder library for Apple platforms behind the base AOM encoder
 * and decoder classes, moving raw YUV frames and encoded frames across P/Invoke calls. Open
 * creates the native object, attaches a shared log buffer and opens it, and sets Ready only when
 * both the handle and the open result are good. Encoding queues at most a couple of input frames
 * and runs one encode at a time, guarded by the Encoding flag. Decoding queues incoming frames,
 * drains them in one pass and hands only the last decoded frame to Callback. Dispose cancels
 * pending work, closes the native handle and releases the shared buffers under the same instance
 * lock as the per-frame work.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AOT;
using static EvnoTro.FMCoreTools;
using static EvnoTro.FMYUVCore;
using UnityEngine;

namespace EvnoTro.FMMedia
{
    public class FMAOMCorePlatformApple
    {
        #region DLL Import

        //libfmmedia
        private const string libName = "libfmmedia";

        /// <summary>
        /// Hands the native encoder a caller-owned buffer of logSize bytes to write its log text
        /// into; Open calls it before opening so open-time messages land there.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_encoder_setLogBuffer(System.IntPtr encoder, System.IntPtr logPtr, int logSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_setLogBuffer(IntPtr decoder, System.IntPtr logPtr, int logSize);

        /// <summary>
        /// Returns a native handle; Open checks it against IntPtr.Zero only after the open call.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr fmaomapplenative_encoder_create(int width, int height, int fps, int bitrate, int keyframeInterval, int naluFormat, int useHardwareAcceleration);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_encoder_open(System.IntPtr encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmaomapplenative_encoder_close(System.IntPtr encoder);

        /// <summary>
        /// Writes the encoded frame into vpxFrame and returns its size in bytes, which the caller
        /// casts to int and treats as failure when it is not positive.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.UIntPtr fmaomapplenative_encoder_encode(System.IntPtr encoder, System.IntPtr yuvData, int width, int height, float timestamp, System.IntPtr vpxFrame);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr fmaomapplenative_decoder_create(int width, int height, int vpxVersion);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_open(System.IntPtr encoder, System.IntPtr logBuffer);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmaomapplenative_decoder_close(System.IntPtr encoder);

        /// <summary>
        /// Decodes one encoded frame into yuvBuffer of yuvBufferSize bytes and returns the total
        /// bytes produced; DecodeFrameToYUV treats zero as a failed decode.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.UIntPtr fmaomapplenative_decoder_decode(System.IntPtr decoder, System.IntPtr encodedData, int encodedSize, System.IntPtr yuvBuffer, int yuvBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.UIntPtr fmaomapplenative_decoder_inputBuffer(System.IntPtr decoder, System.IntPtr encodedData, int encodedSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.UIntPtr fmaomapplenative_decoder_outputBuffer(System.IntPtr decoder, System.IntPtr yuvBuffer, int yuvBufferSize, long timeoutUS);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getWidth(System.IntPtr decoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getHeight(System.IntPtr decoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getOutputWidth(System.IntPtr decoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getOutputHeight(System.IntPtr decoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getOutputColorFormat(System.IntPtr decoder);

        /// <summary>
        /// Read after each successful decode so the frame's Stride comes from the native side
        /// rather than from Width.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmaomapplenative_decoder_getOutputStride(System.IntPtr decoder);

        #endregion

        /// <summary>
        /// Owns one native encoder handle and turns queued raw YUV frames into encoded byte arrays
        /// delivered through Callback.
        /// </summary>
        public class FMAOMEncoder : FMAOMCore.FMAOMEncoder
        {
            /// <summary>
            /// Created in Open and cancelled by Dispose; the encoder's own methods never read it
            /// except through stoppedOrCancelled.
            /// </summary>
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return this.cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null && !cancellationTokenSource_global.IsCancellationRequested)
                {
                    cancellationTokenSource_global.Cancel();
                }
            }

            IntPtr encoder = IntPtr.Zero;

            /// <summary>
            /// Synchronized takes the instance lock, so Dispose waits for an encode in progress and
            /// the handle is not closed underneath it.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                // The disposed flag makes repeat calls, including Close after Dispose, do nothing.
                if (disposed) return;

                disposed = true;

                try
                {
                    StopAllAsync();

                    // The handle is zeroed right after close so nothing later passes a closed
                    // handle back to the library.
                    if (encoder != IntPtr.Zero)
                    {
                        fmaomapplenative_encoder_close(encoder);
                        encoder = IntPtr.Zero;
                    }

                    AppendQueueInputYUV.Clear();
                    AppendQueueOutputFrame.Clear();

                    GlobalPointerDispose();
                }
                finally
                {
                    // Runs in finally so finalization is suppressed even if clearing the queues or
                    // freeing the pointers throws.
                    GC.SuppressFinalize(this);
                }
            }

            public override void Release()
            {
            }

            /// <summary>
            /// Close and Dispose are the same teardown path here.
            /// </summary>
            public override void Close()
            {
                Dispose();
            }

            /// <summary>
            /// Stores the settings, creates and opens the native encoder, and returns whether both
            /// succeeded; the same value is stored in Ready.
            /// </summary>
            public override bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, Action<byte[]> inputCallback, ushort inputLabel)
            {
                this.ChromaSubsampling = inputChromaSubsampling;
                this.Label = inputLabel;
                this.CallbackAction = inputCallback;

                this.Width = inputWidth;
                this.Height = inputHeight;
                this.Framerate = inputFramerate;
                // bitrate is in bps
                this.Bitrate = inputBitrate;
                // Used only in the log line; for example 2500000 bps gives 2500 kbps, and 2500001
                // rounds up to 2501.
                int bitrateKbits = Mathf.CeilToInt(((float)this.Bitrate) / 1000f);

                InitAsyncTokenSource();
                bool opened = false;

                threadCount = Mathf.Clamp(threadCount, 1, SystemInfo.processorCount / 2);
                // The native encoder receives the bitrate in bps, not the kbps value, and 1 for
                // both naluFormat and useHardwareAcceleration.
                encoder = fmaomapplenative_encoder_create(inputWidth, inputHeight, inputFramerate, inputBitrate, maxKeyframeInterval, 1, 1);

                // The log buffer is allocated once and reused if Open runs again on this instance.
                if (logPtr == IntPtr.Zero)
                {
                    logPtr = FMMarshal.AllocHGlobal(logSize);
                }
                fmaomapplenative_encoder_setLogBuffer(encoder, logPtr, logSize);

                string logString;

                int aomEncoderOpenResult = fmaomapplenative_encoder_open(encoder);

                logString = GetLogString();
                Debug.Log("LOG: " + logString);

                // Open succeeds only with a non-null handle and a zero result from the native
                // open.
                if (encoder != IntPtr.Zero && aomEncoderOpenResult == 0)
                {
                    opened = true;
                }
                Debug.Log("FMFM: AOM Encoder Open(Apple) result: " + aomEncoderOpenResult.ToString() + " | " + inputWidth.ToString() + " x " + inputHeight.ToString() + " | bitrate(kbps): "
                + bitrateKbits.ToString() + " | thread used: " + threadCount.ToString());

                Ready = opened;
                return opened;
            }


            /// <summary>
            /// A null frame is ignored without touching the queue or the Encoding flag.
            /// </summary>
            public override void Encode(byte[] inputRawData, bool asyncMode)
            {
                if (inputRawData == null) return;

                EncodeYUVToFrame(inputRawData, asyncMode);
            }

            //YUV TO Frame pipeline
            public void EncodeYUVToFrame(byte[] inputYUV, bool asyncMode)
            {
                //input buffer not more than display buffer + 1
                if (GetYUVCount() < 2)
                {
                    // When two or more frames are already queued the new frame is dropped, which
                    // bounds latency when encoding falls behind.
                    EnqueueYUV(inputYUV);
                }

                // Only one encode runs at a time; a frame arriving while Encoding is set stays
                // queued for a later call.
                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode)
                    {
                        // In async mode the encode runs on the thread pool, and the latest queued
                        // frame is chosen when the task starts running.
                        Task.Run(() => EncodeYUVToFrameTask(GetTheLatestYUV()));
                    }
                    else
                    {
                        EncodeYUVToFrameTask(GetTheLatestYUV());
                    }
                }
            }

            // Synchronized with Dispose, so the encoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void EncodeYUVToFrameTask(FMFrameData inputYUV)
            {
                // A frame that reaches the task after Dispose is not encoded.
                if (disposed) { Encoding = false; Callback(null); return; }
                // Buffers are requested for this frame's YUV length before either pointer is used.
                GlobalPointerAllocation(inputYUV.YUVData.Length);

                byte[] encodedData = null;

                try
                {
                    // The returned pointer replaces global_yuvPtr, so the native call reads the
                    // frame through it.
                    global_yuvPtr = FMCoreTools.ConvertToIntPtr(inputYUV.YUVData, global_yuvPtr);
                    // Width and Height come from Open, not from the frame, so the input must match
                    // the opened size.
                    int _encodedSize = (int)fmaomapplenative_encoder_encode(encoder, global_yuvPtr, Width, Height, inputYUV.Timestamp, global_framePtr);

                    // Four extra bytes are reserved for the size suffix; for a 1000-byte frame the
                    // array becomes 1004 bytes, and the last four copied bytes are overwritten
                    // below.
                    if (IncludeFMSuffix && _encodedSize > 0)
                    {
                        _encodedSize += 4;
                    }

                    // A non-positive size leaves encodedData null, and Callback then receives
                    // null.
                    if (global_framePtr != IntPtr.Zero && _encodedSize > 0)
                    {
                        //copy from pinter to bytearray
                        encodedData = FMCoreTools.ConvertToByteArray(global_framePtr, _encodedSize);
                    }

                    //add Width & Height surfix for frame size
                    if (IncludeFMSuffix && encodedData != null)
                    {
                        // Each dimension is cut to ushort, so sizes above 65535 do not survive;
                        // 1280 becomes bytes 0x00, 0x05 on a little-endian machine.
                        byte[] w = BitConverter.GetBytes((ushort)Width);
                        byte[] h = BitConverter.GetBytes((ushort)Height);
                        encodedData[encodedData.Length - 4] = w[0];
                        encodedData[encodedData.Length - 3] = w[1];
                        encodedData[encodedData.Length - 2] = h[0];
                        encodedData[encodedData.Length - 1] = h[1];
                    }
                }
                catch
                {
                }
                // Reset after the try block, so an exception in the encode still frees the
                // pipeline for the next frame.
                this.Encoding = false;

                Callback(encodedData);
            }
        }

        /// <summary>
        /// Owns one native decoder handle and turns incoming encoded frames into YUV frames
        /// delivered through Callback.
        /// </summary>
        public class FMAOMDecoder : FMAOMCore.FMAOMDecoder
        {
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return this.cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                this.cancellationTokenSource_global = new CancellationTokenSource();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null && !cancellationTokenSource_global.IsCancellationRequested)
                {
                    cancellationTokenSource_global.Cancel();
                }
            }

            IntPtr decoder = IntPtr.Zero;

            /// <summary>
            /// Shares the instance lock with DecodeFrameToYUV, so the native decoder is not closed
            /// in the middle of a decode.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed) return;

                disposed = true;

                try
                {
                    // 釋放互操作資源（例如本機物件）
                    StopAllAsync();

                    if (decoder != IntPtr.Zero)
                    {
                        fmaomapplenative_decoder_close(decoder);
                        decoder = IntPtr.Zero;
                    }
                    AppendQueueInputFrameBuffer.Clear();
                    GlobalPointerDispose();
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }

            public override void Release()
            {
            }

            public override void Close()
            {
                Dispose();
            }

            /// <summary>
            /// Passes 1 as vpxVersion when creating the native decoder; the threadCount argument
            /// only appears in the log line.
            /// </summary>
            public override bool Open(int inputWidth, int inputHeight, int threadCount, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                this.Label = inputLabel;
                this.CallbackAction = inputCallback;

                this.Width = inputWidth;
                this.Height = inputHeight;

                InitAsyncTokenSource();
                bool opened = false;

                decoder = fmaomapplenative_decoder_create(inputWidth, inputHeight, 1);
                if (logPtr == IntPtr.Zero)
                {
                    logPtr = FMMarshal.AllocHGlobal(logSize);
                }
                fmaomapplenative_decoder_setLogBuffer(decoder, logPtr, logSize);

                string logString;

                // The native open also receives the log buffer directly, besides the earlier
                // setLogBuffer call.
                int aomDecoderOpenResult = fmaomapplenative_decoder_open(decoder, logPtr);

                logString = GetLogString();
                Debug.Log("LOG: " + logString);

                if (decoder != IntPtr.Zero && aomDecoderOpenResult == 0)
                {
                    opened = true;
                }
                Debug.Log("FMLOG: AOM Decoder Open(Apple) result: " + aomDecoderOpenResult.ToString() + " | " + inputWidth.ToString() + " x " + inputHeight.ToString()
                + " | thread used: " + threadCount.ToString());

                Ready = opened;
                return opened;
            }

            //Submit a frame buffer to queue and decode
            public override void Decode(byte[] inputFrameData, bool asyncMode)
            {
                // A null frame is dropped before it reaches the queue.
                if (inputFrameData == null) return;

                DecodeFrameToYUVAsync(inputFrameData, asyncMode);
            }

            //Frame to YUV pipeline
            public async void DecodeFrameToYUVAsync(byte[] inputFrameData, bool asyncMode)
            {
                // Frames arriving before Open or after Dispose are ignored, since the handle is
                // zero in both cases.
                if (decoder == IntPtr.Zero)
                {
                    return;
                }

                AppendQueueInputFrameBuffer.Enqueue(inputFrameData);
                // Only the first caller while Decoding is clear drains the queue; later callers
                // just enqueue and return.
                if (Decoding == false)
                {
                    this.Decoding = true;
                    // The count is taken once, so frames enqueued during the drain wait for the
                    // next Decode call.
                    int _count = GetFrameCount();

                    FMFrameData _frame = new FMFrameData();

                    if (asyncMode)
                    {
                        _frame = await Task.Run(() =>
                        {
                            while (_count > 0 && !stoppedOrCancelled())
                            {
                                if (AppendQueueInputFrameBuffer.TryDequeue(out byte[] _data))
                                {
                                    // Every frame but the last is still decoded and then disposed,
                                    // so each one passes through the decoder; only the newest
                                    // result reaches Callback.
                                    if (_count > 1)
                                    {
                                        DecodeFrameToYUV(_data).Dispose();
                                    }
                                    else
                                    {
                                        return DecodeFrameToYUV(_data);
                                    }
                                }
                                _count--;
                            }

                            // If the final dequeue fails or the loop is cancelled, the async path
                            // returns null and Callback receives null.
                            return null;
                        });
                    }
                    else
                    {
                        while (_count > 0 && !stoppedOrCancelled())
                        {
                            if (AppendQueueInputFrameBuffer.TryDequeue(out byte[] _data))
                            {
                                if (_count > 1)
                                {
                                    DecodeFrameToYUV(_data).Dispose();
                                }
                                else
                                {
                                    _frame = DecodeFrameToYUV(_data);
                                }
                            }
                            _count--;
                            // The sync path yields between frames instead of blocking; here a
                            // failed final dequeue leaves the empty FMFrameData created above.
                            await FMCoreTools.AsyncTask.Delay(1);
                        }
                    }

                    // Callback runs before Decoding is cleared, so a Decode call made from inside
                    // the callback enqueues its frame without starting a second drain.
                    Callback(_frame);
                    this.Decoding = false;
                }
                await FMCoreTools.AsyncTask.Yield();
            }

            //decode frame to yuv buffer
            // Synchronized with Dispose, so the decoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public FMFrameData DecodeFrameToYUV(byte[] frameData)
            {
                // A frame that reaches the decoder after Dispose is not decoded.
                if (disposed) return new FMFrameData();
                // Three bytes per pixel are reserved for the output, so 640 x 480 gives 921600
                // bytes.
                int _yuvSize = Width * Height * 3;
                GlobalPointerAllocation(_yuvSize);

                FMFrameData yuvFrame = new FMFrameData();

                try
                {
                    //transfer byte array to IntPtr for decode, and decode to yuvPtr

                    //prepare yuv frame data
                    global_framePtr = FMCoreTools.ConvertToIntPtr(frameData, global_framePtr);

                    // The returned frame refers to the shared decode buffer rather than to a copy
                    // of it.
                    yuvFrame.YUVPtr = global_yuvPtr;
                    yuvFrame.ProtectYUVPtr = true;

                    //frame data is \array pixel data with 4-bytes metadata
                    int frameSize = frameData.Length;
                    if (IncludeFMSuffix)
                    {
                        // The four-byte size suffix is excluded from the data given to the
                        // decoder; a 1004-byte input passes 1000 bytes.
                        frameSize -= 4;
                    }
                    int total_size = (int)fmaomapplenative_decoder_decode(decoder, global_framePtr, frameSize, global_yuvPtr, _yuvSize);
                    if (total_size > 0)
                    {
                        // On success the layout is always reported as semi-planar 4:2:0 with the
                        // opened Width and Height, whatever size the stream carries.
                        yuvFrame.YUVLayout = FMYUVLayout.SemiPlanar;
                        yuvFrame.Width = Width;
                        yuvFrame.Height = Height;
                        yuvFrame.Stride = fmaomapplenative_decoder_getOutputStride(decoder);
                        yuvFrame.ChromaSubsampling = FMChromaSubsampling.Subsampling420;
                        yuvFrame.YUVPtrLength = _yuvSize;
                    }
                    else
                    {
                        // A failed decode still returns the frame object, but disposed, so callers
                        // get an object rather than null from this method.
                        yuvFrame.Dispose();
                    }
                    // Logs every decode, including failures, with the current log buffer contents.
                    Debug.Log("AV1 Decode _size: " + total_size.ToString() + " | " + yuvFrame.Width.ToString() + " x " + yuvFrame.Height.ToString() + " | " + GetLogString());
                }
                catch
                {
                    // Any exception in the copy or decode yields a disposed frame instead of
                    // propagating.
                    yuvFrame.Dispose();
                }
                return yuvFrame;
            }
        }
    }
}
