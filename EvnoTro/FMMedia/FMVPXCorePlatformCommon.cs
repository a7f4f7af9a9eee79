using UnityEngine;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static EvnoTro.FMMedia.FMVPXCore;
using static EvnoTro.FMCoreTools;

#if UNITY_EDITOR
using UnityEditor;
#endif

#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
#endif

namespace EvnoTro.FMMedia
{
    /// <summary>Software VP8/VP9 encoder/decoder by the native libvpx library.</summary>
    public class FMVPXCorePlatformCommon
    {
        private const string libName = "libfmmedia";

        #region Common

        /// <summary>[Out] Encode error code</summary>
        private enum vpx_codec_err : int
        {
            VPX_CODEC_OK = 0, /**< Operation completed without error */
            VPX_CODEC_ERROR, /**< Unspecified error */
            VPX_CODEC_MEM_ERROR, /**< Memory operation failed */
            VPX_CODEC_ABI_MISMATCH, /**< ABI version mismatch */
            VPX_CODEC_INCAPABLE, /**< Algorithm does not have required capability */
            VPX_CODEC_UNSUP_BITSTREAM, /**< The given bitstream is not supported. */
            VPX_CODEC_UNSUP_FEATURE, /**< Encoder or decoder requires
                                                     *   a feature that the calling
                                                     *   application does not
                                                     *   support */
            VPX_CODEC_CORRUPT_FRAME, /**< Bitstream is corrupt */
            VPX_CODEC_INVALID_PARAM, /**< Invalid parameter */
            VPX_CODEC_LIST_END, /**< End of iterated list */
        }

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_encoder_setLogBuffer(IntPtr encoder, IntPtr logPtr, int logSize);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_setLogBuffer(IntPtr decoder, IntPtr logPtr, int logSize);
        #endregion


        #region Encoder

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpx_encoder_create(
            int width,
            int height,
            int fps,
            int bitrate,
            int subsampling,
            int maxKeyframeInterval,
            int motionEstimationLevel,
            int encodingPassCount,
            int threadCount,
            int vpxVersion
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_encoder_open(
            IntPtr encoder
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpx_encoder_close(
            IntPtr encoder
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint fmvpx_encoder_encode(
            IntPtr encoder,
            IntPtr yuvData,
            int width,
            int height,
            float timestamp, // in seconds
            IntPtr vpxFrame
            );
        #endregion


        #region Decoder

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpx_decoder_create(
            int width,
            int height,
            int threadCount,
            int vpxVersion
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_open(
            IntPtr encoder
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpx_decoder_close(
            IntPtr encoder
            );
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_decode(
            IntPtr decoder,
            IntPtr encodedData,
            int encodedSize,
            IntPtr yuvBuffer,
            int yuvBufferSize
            );

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_getWidth(
            IntPtr decoder
            );

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_getHeight(
            IntPtr decoder
            );

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_getSubsample(
            IntPtr decoder
            );
        #endregion

        #region Implementation

        /// <summary>Video Encoder by using libvpx module.</summary>
        public class FMVPXEncoder : FMVPXCore.FMVPXEncoder
        {
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null)
                {
                    if (!cancellationTokenSource_global.IsCancellationRequested)
                    {
                        cancellationTokenSource_global.Cancel();
                    }
                }
            }

            /// <summary>Disposes the encoder along with any dependent objects.</summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed)
                    return;

                disposed = true;
                try
                {
                    StopAllAsync();

                    if (encoder != IntPtr.Zero)
                    {
                        fmvpx_encoder_close(encoder);
                        encoder = IntPtr.Zero;
                    }

                    AppendQueueInputYUV.Clear();
                    AppendQueueOutputFrame.Clear();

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
                // Disposes of the encoder along with any dependent objects.
                Dispose();
            }

            /// <summary>Open the video encoder ready for encoding.</summary>
            public override bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMYUVCore.FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, FMMediaVPXVersion vpxVersion, Action<byte[]> inputCallback, ushort inputLabel)
            {
                VPXVersion = vpxVersion;
                ChromaSubsampling = inputChromaSubsampling;
                Label = inputLabel;

                CallbackAction = inputCallback;

                Width = inputWidth;
                Height = inputHeight;
                Framerate = inputFramerate;

                int _inputBitratekbps = Bitrate = inputBitrate;
                _inputBitratekbps = Mathf.CeilToInt(_inputBitratekbps / 1000f);

                InitAsyncTokenSource();

                bool _success = false;

                threadCount = Mathf.Clamp(threadCount, 1, SystemInfo.processorCount / 2);

                encoder = fmvpx_encoder_create
                (inputWidth,
                inputHeight,
                inputFramerate,
                _inputBitratekbps,
                (int)ChromaSubsampling,
                Mathf.Clamp(maxKeyframeInterval, 1, inputFramerate * 10),
                Mathf.Clamp(motionEstimationLevel, -16, 16),
                encodingPassCount,
                threadCount,
                (int)vpxVersion
                );

                if (logPtr == IntPtr.Zero)
                    logPtr = FMMarshal.AllocHGlobal(logSize);
                fmvpx_encoder_setLogBuffer(encoder, logPtr, logSize);

                int _ret = fmvpx_encoder_open(encoder);

                Debug.Log("LOG: " + GetLogString());

                if (encoder != IntPtr.Zero && _ret == (int)vpx_codec_err.VPX_CODEC_OK)
                {
                    _success = true;
                }
                Debug.Log($"FMLOG: {vpxVersion} Encoder Open(libvpx_software) result: " + _ret + " | " + inputWidth + " x " + inputHeight + " | bitrate(kbps): " + _inputBitratekbps + " | thread used: " + threadCount + " | subsample" + ChromaSubsampling.ToString());

                Ready = _success;
                return _success;
            }

            /// <summary>To encode YUV into VP8 or VP9.</summary>
            /// <param name="inputRawData">YUV</param>
            /// <param name="asyncMode">Multi-thread/Task operation</param>
            public override void Encode(byte[] inputRawData, bool asyncMode)
            {
                if (inputRawData == null)
                {
                    return;
                }
                EncodeYUVToFrame(inputRawData, asyncMode);
            }

            /// <summary>The actual encoding process of YUV into VP8 or VP9.</summary>
            /// <param name="inputYUV">YUV</param>
            /// <param name="asyncMode">Multi-thread/Task operation</param>
            public void EncodeYUVToFrame(byte[] inputYUV, bool asyncMode)
            {
                if (GetYUVCount() < 2)
                {
                    EnqueueYUV(inputYUV);
                }
                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode)
                    {
                        System.Threading.Tasks.Task.Run(() => EncodeYUVToFrameTask(GetTheLatestYUV()));
                    }
                    else
                    {
                        EncodeYUVToFrameTask(GetTheLatestYUV());
                    }
                }
            }

            /// <summary>EncodeYUVToFrameTask.</summary>
            // Synchronized with Dispose, so the encoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void EncodeYUVToFrameTask(FMFrameData inputYUV)
            {
                // A frame that reaches the task after Dispose is not encoded.
                if (disposed) { Encoding = false; Callback(null); return; }
                GlobalPointerAllocation(inputYUV.YUVData.Length);

                byte[] _frameByte = null;

                try
                {
                    global_yuvPtr = FMCoreTools.ConvertToIntPtr(inputYUV.YUVData, global_yuvPtr);

                    int _actualFrameSize = (int)FMVPXCorePlatformCommon.fmvpx_encoder_encode(encoder, global_yuvPtr, Width, Height, inputYUV.Timestamp, global_framePtr);

                    // The suffix follows an encoded frame only; no frame gives null.
                    if (IncludeFMSuffix && _actualFrameSize > 0)
                        _actualFrameSize += 4;

                    if (global_framePtr != IntPtr.Zero && _actualFrameSize > 0)
                    {
                        _frameByte = FMCoreTools.ConvertToByteArray(global_framePtr, _actualFrameSize);

                        if (IncludeFMSuffix)
                        {
                            var _width = BitConverter.GetBytes((ushort)Width);
                            var _height = BitConverter.GetBytes((ushort)Height);

                            _frameByte[_frameByte.Length - 4] = _width[0];
                            _frameByte[_frameByte.Length - 3] = _width[1];

                            _frameByte[_frameByte.Length - 2] = _height[0];
                            _frameByte[_frameByte.Length - 1] = _height[1];
                        }
                    }
                }
                catch (Exception e) { Debug.LogError(e.ToString()); }

                // output
                Callback(_frameByte);

                Encoding = false;
            }

            /// <summary>Object pointer from API library</summary>
            private nint encoder = IntPtr.Zero;
        }

        /// <summary>Video Decoder by using libvpx module.</summary>
        public class FMVPXDecoder : FMVPXCore.FMVPXDecoder
        {
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null)
                {
                    if (!cancellationTokenSource_global.IsCancellationRequested)
                    {
                        cancellationTokenSource_global.Cancel();
                    }
                }
            }

            /// <summary>Disposes the decoder along with any dependent objects.</summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed)
                    return;

                disposed = true;
                try
                {
                    StopAllAsync();

                    if (decoder != IntPtr.Zero)
                    {
                        fmvpx_decoder_close(decoder);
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
                // Disposes of the decoder along with any dependent objects.
                Dispose();
            }

            /// <summary>Open the video decoder ready for decoding.</summary>
            public override bool Open(int inputWidth, int inputHeight, int threadCount, FMMediaVPXVersion vpxVersion, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                VPXVersion = vpxVersion;
                Label = inputLabel;

                CallbackAction = inputCallback;

                Width = inputWidth;
                Height = inputHeight;

                InitAsyncTokenSource();

                bool _success = false;

                decoder = fmvpx_decoder_create(inputWidth, inputHeight, threadCount, (int)vpxVersion);

                if (logPtr == IntPtr.Zero)
                    logPtr = FMMarshal.AllocHGlobal(logSize);
                fmvpx_decoder_setLogBuffer(decoder, logPtr, logSize);

                int _ret = fmvpx_decoder_open(decoder);

                Debug.Log("LOG: " + GetLogString());

                if (decoder != IntPtr.Zero && _ret == (int)vpx_codec_err.VPX_CODEC_OK)
                {
                    _success = true;
                }
                Debug.Log($"FMLOG: {vpxVersion} Decoder Open(libvpx_software) result: " + _ret + " | " + inputWidth + " x " + inputHeight + " | thread used: " + threadCount);

                Ready = _success;
                return _success;
            }

            /// <summary>To decode VP8 or VP9 frame into YUV.</summary>
            /// <param name="inputFrameData">Frame byte[]</param>
            /// <param name="asyncMode">Multi-thread/Task operation</param>
            public override void Decode(byte[] inputFrameData, bool asyncMode)
            {
                if (inputFrameData == null)
                {
                    return;
                }
                DecodeFrameToYUVAsync(inputFrameData, asyncMode);
            }

            /// <summary>The actual decoding process of VP8 or VP9 back to YUV.</summary>
            public async void DecodeFrameToYUVAsync(byte[] inputFrameData, bool asyncMode)
            {
                if (decoder == IntPtr.Zero)
                {
                    return;
                }
                AppendQueueInputFrameBuffer.Enqueue(inputFrameData);

                FMFrameData _frame;
                if (!Decoding)
                {
                    Decoding = true;
                    int _count = GetFrameCount();

                    _frame = new();
                    if (asyncMode)
                    {
                        _frame = await Task.Run(() =>
                        {
                            while (_count > 0 && !stoppedOrCancelled())
                            {
                                _count--;

                                if (AppendQueueInputFrameBuffer.TryDequeue(out byte[] _frameBuffer))
                                {
                                    if (_count > 0)
                                    {
                                        DecodeFrameToYUV(_frameBuffer).Dispose();
                                    }
                                    else
                                    {
                                        return DecodeFrameToYUV(_frameBuffer);
                                    }
                                }
                            }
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
                                if (_count > 0)
                                {
                                    DecodeFrameToYUV(_frameBuffer).Dispose();
                                }
                                else
                                {
                                    _frame = DecodeFrameToYUV(_frameBuffer);
                                }
                            }

                            await AsyncTask.Delay(1);
                        }
                    }

                    Callback(_frame);

                    Decoding = false;
                }
                await AsyncTask.Yield();
            }

            /// <summary>A synchronous process to convert frame to YUV.</summary>
            // Synchronized with Dispose, so the decoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public FMFrameData DecodeFrameToYUV(byte[] frameData)
            {
                // A frame that reaches the decoder after Dispose is not decoded.
                if (disposed) return new FMFrameData();
                int yuvSize = this.Width * this.Height * 6;

                GlobalPointerAllocation(Math.Max(yuvSize, frameData.Length));

                FMFrameData _fmframedata = new();

                try
                {
                    global_framePtr = FMCoreTools.ConvertToIntPtr(frameData, global_framePtr);

                    _fmframedata.YUVPtr = global_yuvPtr;
                    _fmframedata.ProtectYUVPtr = true;

                    int _frameBufLength = frameData.Length;
                    if (IncludeFMSuffix)
                        _frameBufLength -= 4;

                    if (_frameBufLength < 0)
                    {
                        _fmframedata.Dispose();
                        return _fmframedata;
                    }

                    int _resultYUVSize = fmvpx_decoder_decode(decoder, global_framePtr, _frameBufLength, _fmframedata.YUVPtr, yuvSize);

                    if (yuvSize > 0 && _resultYUVSize > 32)
                    {
                        _fmframedata.YUVLayout = FMYUVCore.FMYUVLayout.Planar;
                        _fmframedata.Width = fmvpx_decoder_getWidth(decoder);
                        _fmframedata.Height = fmvpx_decoder_getHeight(decoder);
                        _fmframedata.ChromaSubsampling = (FMYUVCore.FMChromaSubsampling)fmvpx_decoder_getSubsample(decoder);
                        _fmframedata.YUVPtrLength = yuvSize;
                    }
                    else
                    {
                        _fmframedata.Dispose();
                    }
                }
                catch
                {
                    _fmframedata.Dispose();
                }

                return _fmframedata;
            }

            /// <summary>Object pointer from API library</summary>
            private nint decoder = IntPtr.Zero;
        }
        #endregion
    }

}
