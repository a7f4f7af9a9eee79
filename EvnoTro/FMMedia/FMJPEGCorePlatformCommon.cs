/*
 * Binds the native libfmmedia encoder and decoder handles and builds the streaming JPEG encoder
 * and decoder on the base classes. Open creates and opens a native handle. Encode or Decode queues
 * the input, with at most two pending; when nothing is running, it sets the busy flag and
 * processes the newest item on the calling thread or on a thread-pool task. The worker methods and
 * Dispose are marked Synchronized, so they share the instance lock, and Dispose waits for a
 * running job before closing the handle, clearing the queue and freeing the reusable unmanaged
 * buffers. Results go out through the base Callback.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using System.Threading;

namespace EvnoTro.FMMedia
{
    public class FMJPEGCorePlatformCommon
    {
        private const string libName = "libfmmedia";

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fmjpeg_encoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_encoder_open(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fmjpeg_encoder_close(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmjpeg_encoder_encode(IntPtr handle, IntPtr yuvPtr, int width, int height, int quality, int chromaSubsampling, bool enableOptimize, IntPtr jpegBuffer);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fmjpeg_decoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_open(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fmjpeg_decoder_close(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmjpeg_decoder_decode(IntPtr handle, IntPtr jpegPtr, nuint jpegSize, IntPtr yuvBuffer, int yuvBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmjpeg_decoder_getYUVSize(IntPtr handle, IntPtr jpegPtr, int jpegSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getWidth(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getHeight(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getPad(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getSubsample(IntPtr handle);

        public class FMJPEGEncoder : FMJPEGCore.FMJPEGEncoder
        {
            /// <summary>
            /// Native encoder handle set by Open; it is zero before Open, after a failed Open and
            /// after Dispose, and Encode does nothing while it is zero.
            /// </summary>
            private IntPtr tjHandle = IntPtr.Zero;

            /// <summary>
            /// Sets disposed before freeing, so a late worker callback sees it and reports null
            /// instead of a result. Synchronized with the encode task, so a running encode ends
            /// before the handle and buffers are released.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    if (tjHandle != IntPtr.Zero)
                    {
                        FMJPEGCorePlatformCommon.fmjpeg_encoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                    AppendQueueFMFrame.Clear();
                    GlobalPointerDispose();
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
            /// <summary>
            /// Success needs both a nonzero handle and an open result of 0, and Ready takes the
            /// same value that is returned.
            /// </summary>
            public override bool Open(Action<byte[]> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                CallbackAction = inputCallback;
                bool success = false;
                try
                {
                    tjHandle = FMJPEGCorePlatformCommon.fmjpeg_encoder_create();
                    int result = FMJPEGCorePlatformCommon.fmjpeg_encoder_open(tjHandle);
                    if (tjHandle != IntPtr.Zero && result == 0)
                    {
                        success = true;
                    }
                    // On failure the handle is closed and cleared, and Ready stays false.
                    if (result != 0)
                    {
                        FMJPEGCorePlatformCommon.fmjpeg_encoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                    Debug.Log("FMLOG: JPEG Encoder Open result: " + result);
                }
                catch
                {
                    // An exception from create or open also clears the handle, leaving Ready
                    // false.
                    FMJPEGCorePlatformCommon.fmjpeg_encoder_close(tjHandle);
                    tjHandle = IntPtr.Zero;
                }
                Ready = success;
                return success;
            }
            public override void Encode(byte[] inputRawData, int inputWidth, int inputHeight,
            int inputQuality, FMYUVCore.FMChromaSubsampling inputChromaSubsampling,
            FMMediaCompressionMode compressionMode,
            bool asyncMode)
            {
                // A null frame returns without queueing anything or calling back.
                if (inputRawData == null) return;
                EncodeYUVToJPEG(inputRawData, inputWidth, inputHeight, inputQuality, inputChromaSubsampling, compressionMode, asyncMode);
            }
            private void EncodeYUVToJPEG(byte[] inputYUV, int inputWidth, int inputHeight,
            int inputQuality, FMYUVCore.FMChromaSubsampling inputChromaSubsampling,
            FMMediaCompressionMode compressionMode,
            bool asyncMode)
            {
                // Before Open or after Dispose the input is dropped and no callback fires.
                if (tjHandle == IntPtr.Zero) return;
                // With two frames already waiting, the new one is discarded, so under load frames
                // are dropped instead of the queue growing.
                if (GetFMFrameCount() < 2)
                {
                    FMFrameData frameData = new FMFrameData();
                    frameData.YUVData = inputYUV;
                    frameData.Width = inputWidth;
                    frameData.Height = inputHeight;
                    frameData.Quality = inputQuality;
                    frameData.ChromaSubsampling = inputChromaSubsampling;
                    frameData.CompressionMode = compressionMode;
                    AppendQueueFMFrame.Enqueue(frameData);
                }
                // While an encode runs the new frame just waits; the worker does not loop, so it
                // is picked up only when a later Encode call finds Encoding false.
                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode)
                    {
                        // In async mode Encode returns at once and the callback fires on a
                        // thread-pool thread; otherwise Callback runs before Encode returns.
                        Task.Run(() =>
                        {
                            EncodeYUVToJPEGTask(GetTheLatestFMFrame());
                        });
                    }
                    else
                    {
                        EncodeYUVToJPEGTask(GetTheLatestFMFrame());
                    }
                }
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            private void EncodeYUVToJPEGTask(FMFrameData inputFrame)
            {
                // An encode that starts after Dispose gives null.
                if (disposed) { Encoding = false; Callback(null); return; }
                // Sizes both buffers to the raw input length or the largest JPEG of the frame,
                // whichever is more.
                GlobalPointerAllocation(Math.Max(inputFrame.YUVData.Length, FMJPEGCore.GetJPEGBufferSize(inputFrame.Width, inputFrame.Height)));
                // Example: a 640x480 frame of 460,800 bytes gets two buffers of max(460,800,
                // 1,845,248) = 1,845,248 bytes.
                byte[] jpegBuffer = null;
                try
                {
                    // The returned pointer replaces global_yuvPtr and is what the native encoder
                    // reads from.
                    global_yuvPtr = FMCoreTools.ConvertToIntPtr(inputFrame.YUVData, global_yuvPtr);
                    // OptimizeForSize is the one mode that turns on the optimize flag.
                    UInt64 jpegSize = FMJPEGCorePlatformCommon.fmjpeg_encoder_encode(tjHandle,
                    global_yuvPtr, inputFrame.Width, inputFrame.Height,
                    inputFrame.Quality, (int)inputFrame.ChromaSubsampling,
                    inputFrame.CompressionMode == FMMediaCompressionMode.OptimizeForSize, global_jpegPtr);
                    if (global_jpegPtr != IntPtr.Zero && jpegSize > 0)
                    {
                        jpegBuffer = FMCoreTools.ConvertToByteArray(global_jpegPtr, (int)jpegSize);
                    }
                }
                catch
                {
                    // Catch errors
                }
                // Encoding is cleared before Callback, so an Encode made from inside the callback
                // can start the next frame at once.
                Encoding = false;
                Callback(jpegBuffer);
            }
        }
        public class FMJPEGDecoder : FMJPEGCore.FMJPEGDecoder
        {
            private IntPtr tjHandle = IntPtr.Zero;
            /// <summary>
            /// Created by Open and cancelled by Dispose; a decode that begins after cancellation
            /// returns an empty frame.
            /// </summary>
            private CancellationTokenSource cancellationTokenSource_global = null;
            /// <summary>
            /// Reads the source without a null check. This is reached only after
            /// DecodeJPEGToYUVAsync has seen a nonzero tjHandle, and Open creates the source before
            /// the handle.
            /// </summary>
            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }
            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }
            /// <summary>
            /// Cancels at most once, and does nothing if Open never ran.
            /// </summary>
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
            /// <summary>
            /// Synchronized with DecodeJPEGToYUV, so a running decode ends before the handle and
            /// buffers are released.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    // Cancelling first makes a decode still waiting for the lock return an empty
                    // frame instead of using the closed handle.
                    StopAllAsync();
                    if (tjHandle != IntPtr.Zero)
                    {
                        FMJPEGCorePlatformCommon.fmjpeg_decoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                    AppendQueueInputJPEGBuffer.Clear();
                    GlobalPointerDispose();
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
            /// <summary>
            /// Same handle rules as the encoder Open, plus a fresh cancellation source.
            /// </summary>
            public override bool Open(Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                CallbackAction = inputCallback;
                InitAsyncTokenSource();
                bool success = false;
                try
                {
                    tjHandle = FMJPEGCorePlatformCommon.fmjpeg_decoder_create();
                    int result = FMJPEGCorePlatformCommon.fmjpeg_decoder_open(tjHandle);
                    if (tjHandle != IntPtr.Zero && result == 0)
                    {
                        success = true;
                    }
                    if (result != 0)
                    {
                        FMJPEGCorePlatformCommon.fmjpeg_decoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                    Debug.Log("FMLOG: JPEG Decoder Open result: " + result);
                }
                catch
                {
                    FMJPEGCorePlatformCommon.fmjpeg_decoder_close(tjHandle);
                    tjHandle = IntPtr.Zero;
                }
                Ready = success;
                return success;
            }

            public override void Decode(byte[] inputJPEGBuffer, bool asyncMode)
            {
                DecodeJPEGToYUVAsync(inputJPEGBuffer, asyncMode);
            }
            /// <summary>
            /// async void, so the caller cannot await it; in sync mode Callback runs before Decode
            /// returns.
            /// </summary>
            private async void DecodeJPEGToYUVAsync(byte[] inputJPEGBuffer, bool asyncMode)
            {
                if (tjHandle == IntPtr.Zero) return;
                // As with the encoder, a third pending JPEG is dropped.
                if (AppendQueueInputJPEGBuffer.Count < 2)
                {
                    AppendQueueInputJPEGBuffer.Enqueue(inputJPEGBuffer);
                }
                if (!Decoding)
                {

                    Decoding = true;
                    FMFrameData frameData = new FMFrameData();
                    if (asyncMode)
                    {
                        // The await resumes on the caller's synchronization context if one exists,
                        // so Callback can run back on that thread rather than on the pool.
                        frameData = await Task.Run(() =>
                        {
                            return DecodeJPEGToYUV(GetTheLatestJPEG());
                        });
                    }
                    else
                    {
                        frameData = DecodeJPEGToYUV(GetTheLatestJPEG());
                    }
                    // Decoding stays true during Callback, so a Decode made from the callback only
                    // queues its input.
                    Callback(frameData);
                    Decoding = false;
                }
                await FMCoreTools.AsyncTask.Yield();
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            private FMFrameData DecodeJPEGToYUV(byte[] inputJPEG)
            {
                // A decode that starts after Dispose gives an empty frame.
                if (stoppedOrCancelled()) return new FMFrameData();
                int width, height;
                if (FMJPEGCore.TryGetJPEGSize(inputJPEG, out width, out height))
                {
                    Width = width;
                    Height = height;
                }
                FMFrameData frameData = new FMFrameData();
                // Three bytes per pixel. Example: 640x480 gives 921,600 bytes; with no header size
                // found yet it is 0.
                long yuvSizeLong = (long)Width * Height * 3;
                // A size outside int range returns a disposed, empty frame.
                if (yuvSizeLong < 0 || yuvSizeLong > int.MaxValue)
                {
                    frameData.Dispose();
                    return frameData;
                }
                int yuvSize = (int)yuvSizeLong;
                // Both buffers take the larger of the YUV size and the JPEG length, so the JPEG
                // fits in global_jpegPtr. Example: a 50,000-byte 640x480 JPEG gets two
                // 921,600-byte buffers.
                GlobalPointerAllocation(Math.Max(yuvSize, inputJPEG.Length));
                try
                {
                    global_jpegPtr = FMCoreTools.ConvertToIntPtr(inputJPEG, global_jpegPtr);
                    // The frame's width, height and subsampling are read from the native handle
                    // only when this reports a positive size; otherwise they are left unset.
                    UInt64 jpegYUVSize = FMJPEGCorePlatformCommon.fmjpeg_decoder_getYUVSize(tjHandle, global_jpegPtr, inputJPEG.Length);
                    if ((int)jpegYUVSize > 0)
                    {
                        frameData.YUVLayout = FMYUVCore.FMYUVLayout.Planar;
                        frameData.Width = FMJPEGCorePlatformCommon.fmjpeg_decoder_getWidth(tjHandle);
                        frameData.Height = FMJPEGCorePlatformCommon.fmjpeg_decoder_getHeight(tjHandle);
                        frameData.ChromaSubsampling = (FMYUVCore.FMChromaSubsampling)FMJPEGCorePlatformCommon.fmjpeg_decoder_getSubsample(tjHandle);
                    }
                    // Don't remove it! Because C# may do memory cleaning, so protect the pointer.
                    frameData.YUVPtr = global_yuvPtr;
                    // The frame points into the shared buffer, which the next decode overwrites,
                    // or frees and reallocates when it needs more room, so the receiver has to
                    // finish with the data before then.
                    frameData.ProtectYUVPtr = true;
                    UInt64 jpegSize = FMJPEGCorePlatformCommon.fmjpeg_decoder_decode(tjHandle, global_jpegPtr, (nuint)inputJPEG.Length, frameData.YUVPtr, yuvSize);
                    // A result of 16 bytes or less counts as failure and disposes the frame; on
                    // success the length recorded is the computed yuvSize, not the native return
                    // value.
                    if ((int)jpegSize > 16)
                    {
                        frameData.YUVPtrLength = yuvSize;
                    }
                    else
                    {
                        frameData.Dispose();
                    }
                }
                catch
                {
                    frameData.Dispose();
                }
                return frameData;
            }
        }
    }
}
