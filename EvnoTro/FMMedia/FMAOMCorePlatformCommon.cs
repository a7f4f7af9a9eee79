using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Concurrent;
using static EvnoTro.FMCoreTools;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvnoTro.FMMedia
{
    public class FMAOMCorePlatformCommon
	{
		private const string libName = "libfmmedia";	

		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_encoder_setLogBuffer
		   (System.IntPtr encoder,System.IntPtr logPtr,int logSize);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_setLogBuffer
		   (System.IntPtr decoder,System.IntPtr logPtr,int logSize);
		
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern System.IntPtr fmaom_encoder_create (
			  int width,
			  int height,
			  int fps,
			  int bitrate,
			  int subsampling,
			  int maxKeyframeInterval,
			  int motionEstimationLevel,
			  int encodingPassCount,
			  int threadCount
		  );
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_encoder_open (System.IntPtr encoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern void fmaom_encoder_close (System.IntPtr encoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern UIntPtr fmaom_encoder_encode (
			  System.IntPtr encoder,
			  System.IntPtr yuvData,
			  int width,
			  int height,
			  float timestamp,
			  System.IntPtr av1Frame
		  );
		
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern System.IntPtr fmaom_decoder_create (
			  int width,
			  int height,
			  int threadCount
		  );
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_open (System.IntPtr decoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern void fmaom_decoder_close (System.IntPtr decoder);
		
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_decode (
			  System.IntPtr decoder,
			  System.IntPtr encodedData,
			  int encodedSize,
			  System.IntPtr yuvBuffer,
			  int yuvBufferSize
		  );
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_getWidth(System.IntPtr decoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_getHeight(System.IntPtr decoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_getSubsample(System.IntPtr decoder);
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		  public static extern int fmaom_decoder_getBitDepth(System.IntPtr decoder);

        
        public class FMAOMEncoder : FMAOMCore.FMAOMEncoder
        {
            private IntPtr encoder = IntPtr.Zero;

            private CancellationTokenSource cancellationTokenSource_global;
            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }
            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }
            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null)
                {
                    if (cancellationTokenSource_global.IsCancellationRequested == false)
                    {
                        cancellationTokenSource_global.Cancel();
                    }
                }
            }
                        /// <summary>
            /// Release allocated memory. Must release the unmanaged resources when they’re no longer needed.
            /// </summary>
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
						FMAOMCorePlatformCommon.fmaom_encoder_close(encoder);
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
                Dispose();
            }
            public override bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMYUVCore.FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, Action<byte[]> inputCallback, ushort inputLabel)
            {
                ChromaSubsampling = inputChromaSubsampling;
                Label = inputLabel;
                CallbackAction = inputCallback;

                Width = inputWidth;
                Height = inputHeight;
                Framerate = inputFramerate;
                Bitrate = inputBitrate;
                
                int bitrate_kbps = Mathf.CeilToInt((float)Bitrate / 1000);

                InitAsyncTokenSource();

                bool result = false;

                threadCount = Mathf.Clamp(threadCount,1,SystemInfo.processorCount / 2);

                encoder = fmaom_encoder_create(inputWidth, inputHeight, inputFramerate, bitrate_kbps, (int)ChromaSubsampling,Mathf.Clamp(maxKeyframeInterval,1,inputFramerate * 10), motionEstimationLevel,encodingPassCount,threadCount);
                
                if(logPtr == IntPtr.Zero)
				{
					logPtr = FMMarshal.AllocHGlobal(logSize);
				}
				
				fmaom_encoder_setLogBuffer(encoder,logPtr,logSize);
                int _result = fmaom_encoder_open(encoder);
                
                if (encoder != IntPtr.Zero && _result == 0)
                {
                    result = true;
                }

                Debug.Log("FMLOG: AOM Encoder Open(libaom_software) result: " + _result + " | " + inputWidth + " x " + inputHeight + " | bitrate(kbps): " + bitrate_kbps + " | thread used: " + threadCount + " | subsample" + ChromaSubsampling);

                Ready = result;

                return result;
            }
            public override void Encode(byte[] inputRawData, bool asyncMode)
            {
                if(inputRawData == null)
					return;
				
                EncodeYUVToFrame(inputRawData, asyncMode);
            }
            public void EncodeYUVToFrame(byte[] inputYUV, bool asyncMode)
            {
                if(GetYUVCount() < 2)
                {
                    EnqueueYUV(inputYUV);
                }

                if (Encoding == false)
                {
                    Encoding = true;
                    if (asyncMode == true)
                    {
                        Task.Run(() =>
                        {
                            EncodeYUVToFrameTask(GetTheLatestYUV());
                        });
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
                GlobalPointerAllocation(inputYUV.YUVData.Length);

                byte[] _outputFrame = null;

                try
                {
                    global_yuvPtr = inputYUV.YUVData.ConvertToIntPtr(global_yuvPtr);

                    int _frame_Size = (int)fmaom_encoder_encode(encoder, global_yuvPtr, Width, Height, inputYUV.Timestamp, global_framePtr);
					
					// The suffix follows an encoded frame only; no frame gives null.
					if(IncludeFMSuffix && _frame_Size > 0)
					{
						_frame_Size += 4;
					}
					
                    if (global_framePtr != IntPtr.Zero && _frame_Size > 0)
                    {
                        _outputFrame = global_framePtr.ConvertToByteArray(_frame_Size);
                    }
					
					if(IncludeFMSuffix && _outputFrame != null)
					{
						byte[] _w = System.BitConverter.GetBytes((ushort)Width);
                        byte[] _h = System.BitConverter.GetBytes((ushort)Height);

                        _outputFrame[_outputFrame.Length - 4] = _w[0];
                        _outputFrame[_outputFrame.Length - 3] = _w[1];
                        _outputFrame[_outputFrame.Length - 2] = _h[0];
                        _outputFrame[_outputFrame.Length - 1] = _h[1];
					}
                }
                catch
                {
#if UNITY_EDITOR
                    Debug.LogError("Encode Error!");
#endif
                }
                

                Encoding = false;

                Callback(_outputFrame);
                    
            }
        }
        
        public class FMAOMDecoder : FMAOMCore.FMAOMDecoder
        {
            private IntPtr decoder = IntPtr.Zero;

            private CancellationTokenSource cancellationTokenSource_global;
            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }
            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }
            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null)
                {
                    if (cancellationTokenSource_global.IsCancellationRequested == false)
                    {
                        cancellationTokenSource_global.Cancel();
                    }
                }
            }
            /// <summary>
			/// Release allocated memory. Must release the unmanaged resources when they’re no longer needed.
			/// </summary>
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
						FMAOMCorePlatformCommon.fmaom_decoder_close(decoder);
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
            public override bool Open(int inputWidth, int inputHeight, int threadCount, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                CallbackAction = inputCallback;

                Width = inputWidth;
                Height = inputHeight;


                InitAsyncTokenSource();

                bool result = false;

                

                decoder = fmaom_decoder_create(inputWidth, inputHeight, threadCount);
				
				if(logPtr == IntPtr.Zero)
				{
					logPtr = FMMarshal.AllocHGlobal(logSize);
				}
				
				fmaom_decoder_setLogBuffer(decoder,logPtr,logSize);
                int _result = fmaom_decoder_open(decoder);

                if (decoder != IntPtr.Zero && _result == 0)
                {
                    result = true;
                }

                Debug.Log("FMLOG: AOM Decoder Open(libaom) result: " + _result + " | " + inputWidth + " x " + inputHeight + " | thread used: " + threadCount);

                Ready = result;

                return result;
            }
            public override void Decode(byte[] inputframeData, bool asyncMode)
            {
                if(inputframeData == null)
					return;
				
                DecodeFrameToYUVAsync(inputframeData, asyncMode);
            }
            public async void DecodeFrameToYUVAsync(byte[] inputframeData, bool asyncMode)
            {
                if (decoder == IntPtr.Zero)
                    return;

                AppendQueueInputFrameBuffer.Enqueue(inputframeData);

                if (Decoding == false)
                {
                    Decoding = true;

                    int _count = GetFrameCount();
                    FMFrameData _frame = new FMFrameData();

                    if (asyncMode == true)
                    {
                        _frame = await Task.Run(() =>
                        {
                            while (_count > 0 && !stoppedOrCancelled())
                            {
                                byte[] _data;
                                --_count;
                                if (AppendQueueInputFrameBuffer.TryDequeue(out _data))
                                {
                                    if (_count > 0)
                                    {
                                        DecodeFrameToYUV(_data).Dispose();
                                    }
                                    else
                                    {
                                        return DecodeFrameToYUV(_data);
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
                            byte[] _data;
                            --_count;
                            if (AppendQueueInputFrameBuffer.TryDequeue(out _data))
                            {
                                if (_count > 0)
                                {
                                    DecodeFrameToYUV(_data).Dispose();
                                }
                                else
                                {
                                    _frame = DecodeFrameToYUV(_data);
                                }
                            }

                            await FMCoreTools.AsyncTask.Delay(1);
                        }
                    }
                    Callback(_frame);
                    Decoding = false;
                }

                await FMCoreTools.AsyncTask.Yield();
            }
            void ConvertYUV16To8(byte[] src16, byte[] dst8, int width, int height)
            {
                int chromaWidth = width / 2;
                int chromaHeight = height / 2;

                int yCount = width * height;
                int chromaCount = chromaWidth * chromaHeight;

                int si = 0;
                int di = 0;

                // Y
                for (int i = 0; i < yCount; i++)
                {
                    ushort sample = (ushort)(src16[si] | (src16[si + 1] << 8)); // LE
                    dst8[di++] = (byte)(sample >> 8);
                    si += 2;
                }

                // U
                for (int i = 0; i < chromaCount; i++)
                {
                    ushort sample = (ushort)(src16[si] | (src16[si + 1] << 8));
                    dst8[di++] = (byte)(sample >> 8);
                    si += 2;
                }

                // V
                for (int i = 0; i < chromaCount; i++)
                {
                    ushort sample = (ushort)(src16[si] | (src16[si + 1] << 8));
                    dst8[di++] = (byte)(sample >> 8);
                    si += 2;
                }
            }
            // Synchronized with Dispose, so the decoder and its buffers stay until the frame is done.
            [MethodImpl(MethodImplOptions.Synchronized)]
            public FMFrameData DecodeFrameToYUV(byte[] frameData)
            {
                // A frame that reaches the decoder after Dispose is not decoded.
                if (disposed) return new FMFrameData();
                int yuvSize = (Width * Height) * 6;
                GlobalPointerAllocation(yuvSize);
                FMFrameData data = new FMFrameData();
                try
                {
                    global_framePtr = frameData.ConvertToIntPtr(global_framePtr);
                    data.YUVPtr = global_yuvPtr;
                    data.ProtectYUVPtr = true;

                    int _frameBufLength = frameData.Length;
					
					if(IncludeFMSuffix)
					{
						_frameBufLength -= 4;
					}
					
                    int _result = fmaom_decoder_decode(decoder, global_framePtr, _frameBufLength, data.YUVPtr,yuvSize);

                    if (yuvSize > 0 && _result > 32)
                    {
                        data.YUVLayout = FMYUVCore.FMYUVLayout.Planar;
                        data.Width = fmaom_decoder_getWidth(decoder);
                        data.Height = fmaom_decoder_getHeight(decoder);
                        data.ChromaSubsampling = (FMYUVCore.FMChromaSubsampling)fmaom_decoder_getSubsample(decoder);
                        data.YUVPtrLength = yuvSize;
                    }
                    else
                    {
                        data.Dispose();
                    }
                }
                catch
                {
                    data.Dispose();
                }

                return data;
            }
        }

    }
}
