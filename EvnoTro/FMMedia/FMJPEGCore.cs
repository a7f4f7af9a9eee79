/*
 * Encodes Unity textures to JPEG through a native library, reads a JPEG's pixel size from its
 * header bytes, and defines the base encoder and decoder classes used for streaming.
 * FMEncodeToJPEG reads the texture's raw bytes and picks a pixel format from the texture format.
 * It then calls the native encoder into an unmanaged buffer sized by GetJPEGBufferSize and copies
 * the result into a managed array. The encoder and decoder bases hold a pending-input queue, a
 * busy flag, a disposed flag and two reusable unmanaged buffers. Their virtual Open, Encode,
 * Decode and Dispose do nothing here beyond Open returning false; the classes that CreateEncoder
 * and CreateDecoder return override them. Results reach the caller only through Callback, which
 * passes on null or an empty frame once the object is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;


namespace EvnoTro.FMMedia
{
    public static class FMJPEGCore
    {
        /// <summary>
        /// Handle kinds under TurboJPEG's names; nothing in this class reads them.
        /// </summary>
        private enum TJINIT
        {
            TJINIT_COMPRESS = 0,
            TJINIT_DECOMPRESS = 1,
            TJINIT_TRANSFORM = 2
        }

        /// <summary>
        /// Pixel layouts under TurboJPEG's names, with -1 for an unknown layout; the native encoder
        /// here is given FMPixelFormat values instead.
        /// </summary>
        internal enum TJPF
        {
            TJPF_RGB = 0,
            TJPF_BGR = 1,
            TJPF_RGBX = 2,
            TJPF_BGRX = 3,
            TJPF_XBGR = 4,
            TJPF_XRGB = 5,
            TJPF_GRAY = 6,
            TJPF_RGBA = 7,
            TJPF_BGRA = 8,
            TJPF_ABGR = 9,
            TJPF_ARGB = 10,
            TJPF_CMYK = 11,
            TJPF_UNKNOWN = -1
        }

        /// <summary>
        /// Chroma subsampling codes; FMEncodeToJPEG passes TJSAMP_420 to the native encoder as its
        /// int value 2, so these numbers must match what that library expects.
        /// </summary>
        internal enum TJSAMP
        {
            TJSAMP_444 = 0,
            TJSAMP_422 = 1,
            TJSAMP_420 = 2,
            TJSAMP_GRAY = 3,
            TJSAMP_440 = 4,
            TJSAMP_411 = 5
        }

        internal enum TJCS
        {
            TJCS_RGB = 0,
            TJCS_YCbCr = 1,
            TJCS_GRAY = 2,
            TJCS_CMYK = 3,
            TJCS_YCCK = 4
        }

        /// <summary>
        /// The values are powers of two, so they can be combined as bit flags; none is passed
        /// anywhere in this class.
        /// </summary>
        internal enum TJFLAG
        {
            BOTTOMUP = 2,
            FORCEMMX = 8,
            FORCESSE = 16,
            FORCESSE2 = 32,
            FORCESSE3 = 128,
            FASTUPSAMPLE = 256,
            NOREALLOC = 1024
        }

        /// <summary>
        /// Members take implicit values from 0 upward in declaration order, so inserting or
        /// reordering one shifts every later value.
        /// </summary>
        internal enum TJPARAM
        {
            TJPARAM_STOPONWARNING,
            TJPARAM_BOTTOMUP,
            TJPARAM_NOREALLOC,
            TJPARAM_QUALITY,
            TJPARAM_SUBSAMP,
            TJPARAM_JPEGWIDTH,
            TJPARAM_JPEGHEIGHT,
            TJPARAM_PRECISION,
            TJPARAM_COLORSPACE,
            TJPARAM_FASTUPSAMPLE,
            TJPARAM_FASTDCT,
            TJPARAM_OPTIMIZE,
            TJPARAM_PROGRESSIVE,
            TJPARAM_SCANLIMIT,
            TJPARAM_ARITHMETIC,
            TJPARAM_LOSSLESS,
            TJPARAM_LOSSLESSPSV,
            TJPARAM_LOSSLESSPT,
            TJPARAM_RESTARTBLOCKS,
            TJPARAM_RESTARTROWS,
            TJPARAM_XDENSITY,
            TJPARAM_YDENSITY,
            TJPARAM_DENSITYUNITS,
            TJPARAM_MAXMEMORY,
            TJPARAM_MAXPIXELS,
            TJPARAM_SAVEMARKERS
        }

        /// <summary>
        /// Sent to fmjpeg_encode as a plain int, so the numbers 0, 1 and 2 must stay as they are.
        /// </summary>
        public enum FMPixelFormat
        {
            FMPixelFormat_RGBA32 = 0,
            FMPixelFormat_RGB24 = 1,
            FMPixelFormat_GRAY8 = 2
        }

        /// <summary>
        /// Native one-shot encode of the pixels at rgbPtr into jpegBuffer; the caller takes the
        /// return value as the JPEG's byte count and treats 0 as failure.
        /// </summary>
        [DllImport("libfmmedia", CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmjpeg_encode(IntPtr rgbPtr, int width, int height, int pixelFormat, int quality, int chromaSubsampling, bool enableOptimize, IntPtr jpegBuffer);

        /// <summary>
        /// Extension method. It throws InvalidOperationException for a non-readable texture and
        /// returns null when the native encoder reports no output. Subsampling is fixed at 4:2:0
        /// with optimization on, and quality goes to the native call unchecked.
        /// </summary>
        public static byte[] FMEncodeToJPEG(this Texture2D texture, bool tryHardwareAcceleration, int quality = 80)
        {
            // Perform default texture readable check
            if (!texture.isReadable)
            {
                throw new InvalidOperationException("Texture must be readable.");
            }
            byte[] outputBuffer = null;
            // Get raw texture data
            byte[] rgbData = texture.GetRawTextureData();
            int imageSize = rgbData.Length;
            int imagePixels = rgbData.Length / (texture.width * texture.height);
            // RGB24 is sent as 3 bytes per pixel, and any format other than R8 or Alpha8 as
            // RGBA32, so the raw bytes of those must really be 4 per pixel.
            FMPixelFormat pixelFormat = FMPixelFormat.FMPixelFormat_RGBA32;
            // Later checks win, and a texture matching none of them keeps RGBA32.
            if (texture.format == TextureFormat.RGBA32)
            {
                pixelFormat = FMPixelFormat.FMPixelFormat_RGBA32;
            }
            if (texture.format == TextureFormat.RGB24)
            {
                pixelFormat = FMPixelFormat.FMPixelFormat_RGB24;
            }
            if (texture.format == TextureFormat.R8 || texture.format == TextureFormat.Alpha8)
            {
                pixelFormat = FMPixelFormat.FMPixelFormat_GRAY8;
            }
            // Example: a 640x480 RGBA32 texture has 1,228,800 raw bytes, under GetJPEGBufferSize's
            // 1,845,248, so the output buffer below gets 1,845,248 bytes.
            IntPtr rgbPtr = FMCoreTools.ConvertToIntPtr(rgbData);
            // Allocate memory for the JPEG output, which can be larger than the raw image
            IntPtr jpegBuffer = FMCoreTools.FMMarshal.AllocHGlobal(Math.Max(imageSize, GetJPEGBufferSize(texture.width, texture.height)));
            tryHardwareAcceleration = false;
            nuint outputSize = 0;
            if (!tryHardwareAcceleration)
            {
                outputSize = fmjpeg_encode(rgbPtr, texture.width, texture.height, (int)pixelFormat, quality, (int)TJSAMP.TJSAMP_420, true, jpegBuffer);
            }
            // A zero byte count leaves outputBuffer null, and that null is what the caller
            // receives.
            if (jpegBuffer != IntPtr.Zero && outputSize > 0)
            {
                // Copy the encoded data to byte[]
                outputBuffer = FMCoreTools.ConvertToByteArray(jpegBuffer, (int)outputSize);
            }

            // Free the allocated memory for the JPEG output
            FMCoreTools.FMMarshal.FreeHGlobal(jpegBuffer);

            return outputBuffer;
        }
        /// <summary>
        /// The most bytes a JPEG of the image can take at any quality and subsampling (as
        /// TurboJPEG's tjBufSize for 4:4:4, with each side padded to 16).
        /// </summary>
        internal static int GetJPEGBufferSize(int width, int height)
        {
            // Example: 100x50 pads to 112x64, so 7,168 * 6 + 2,048 = 45,056 bytes.
            return ((width + 15) & ~15) * ((height + 15) & ~15) * 6 + 2048;
        }
        /// <summary>
        /// Scans the marker segments after the SOI bytes FF D8 for an SOF0 or SOF2 header and reads
        /// its 16-bit big-endian height, then width. It returns false with both outputs 0 on data
        /// shorter than 4 bytes, a missing SOI, a bad segment length, or an end of data before such
        /// a header. Other SOF kinds are skipped like any other segment.
        /// </summary>
        public static bool TryGetJPEGSize(byte[] jpegData, out int width, out int height)
        {
            width = 0;
            height = 0;

            // Check for SOI marker
            if (jpegData.Length < 4 || jpegData[0] != 0xFF || jpegData[1] != 0xD8)
                return false;

            int index = 2; // Skip SOI
            // index + 9 < Length keeps index + 8, the last width byte read below, inside the
            // array.
            while (index + 9 < jpegData.Length)
            {
                // Bytes that are not FF are stepped over one at a time until a marker start is
                // found.
                if (jpegData[index] != 0xFF)
                {
                    index++;
                    continue;
                }

                byte marker = jpegData[index + 1];

                // Check for SOF0 (Baseline DCT) or SOF2 (Progressive DCT)
                if (marker == 0xC0 || marker == 0xC2)
                {
                    // After FF Cx come 2 length bytes, 1 precision byte, then height and width.
                    // Example: FF C0 00 11 08 01 E0 02 80 gives height 0x01E0 = 480 and width
                    // 0x0280 = 640.
                    height = (jpegData[index + 5] << 8) + jpegData[index + 6];
                    width = (jpegData[index + 7] << 8) + jpegData[index + 8];
                    return true;
                }

                // Avoid infinite loop on malformed files
                int segmentLength = (jpegData[index + 2] << 8) + jpegData[index + 3];
                // The length counts its own 2 bytes but not the FF xx marker, so the next marker
                // is at index + 2 + length; a length under 2 or running past the end stops the
                // scan.
                if (segmentLength < 2 || index + segmentLength + 2 > jpegData.Length)
                    break;

                index += 2 + segmentLength; // Move to next segment
            }

            return false;
        }
        /// <summary>
        /// Base for encoders that turn raw frames into JPEG bytes delivered through CallbackAction;
        /// the subclass supplies the native work.
        /// </summary>
        public class FMJPEGEncoder : IDisposable
        {
            public FMJPEGEncoder()
            {

            }

            /// <summary>
            /// 0 or 1, read and written by the disposed property through Interlocked, so the flag
            /// is seen across the caller and worker threads.
            /// </summary>
            internal long _disposed;

            internal bool disposed
            {
                get { return Interlocked.Read(ref _disposed) == 1; }
                set { Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }
            }

            /// <summary>
            /// Calls the virtual Dispose, so a subclass override runs and frees its unmanaged state
            /// even if the caller never disposed.
            /// </summary>
            ~FMJPEGEncoder()
            {
                Dispose();
            }

            /// <summary>
            /// Caller-chosen tag stored by the subclass Open; 1001 until then.
            /// </summary>
            public ushort Label = 1001;

            public Action<byte[]> CallbackAction;
            public bool Ready = false;
            /// <summary>
            /// Byte size shared by both buffers below; GlobalPointerAllocation allocates each of
            /// them at this one size.
            /// </summary>
            internal int global_yuvSize = 0;
            internal IntPtr global_yuvPtr = IntPtr.Zero;
            internal IntPtr global_jpegPtr = IntPtr.Zero;
            internal long _Encoding;
            /// <summary>
            /// Pending frames; the subclass producer stops adding at two, and the worker takes only
            /// the newest.
            /// </summary>
            internal ConcurrentQueue<FMFrameData> AppendQueueFMFrame = new ConcurrentQueue<FMFrameData>();


            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                Dispose();
            }

            public virtual bool Open(Action<byte[]> inputCallback,
            ushort inputLabel)
            {
                return false;
            }
            public virtual void Encode(byte[] inputRawData, int inputWidth, int inputHeight, int inputQuality,
            FMYUVCore.FMChromaSubsampling inputChromaSubsampling,
            FMMediaCompressionMode compressionMode,
            bool asyncMode)
            {

            }
            /// <summary>
            /// After disposal the frame is dropped and CallbackAction gets null, so null means no
            /// result.
            /// </summary>
            public void Callback(byte[] jpegFrame)
            {
                if (disposed)
                {
                    jpegFrame = null;
                    CallbackAction.Invoke(null);
                    return;
                }
                CallbackAction.Invoke(jpegFrame);
            }

            /// <summary>
            /// Frees both buffers and zeroes the size, so the next GlobalPointerAllocation
            /// allocates afresh.
            /// </summary>
            internal void GlobalPointerDispose()
            {
                if (global_jpegPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_jpegPtr);
                }
                if (global_yuvPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr);
                }
                global_jpegPtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;
            }
            /// <summary>
            /// Buffers only grow: a larger length frees both and records the new size, and then any
            /// missing buffer is allocated at that size. Example: calls with 1,000, 800, then 2,000
            /// allocate two 1,000-byte buffers, keep them for 800, then free them and allocate two
            /// 2,000-byte buffers.
            /// </summary>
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
                if (global_jpegPtr == IntPtr.Zero)
                {
                    global_jpegPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize);
                }
            }
            internal bool Encoding
            {
                get { return Interlocked.Read(ref _Encoding) == 1; }
                set { Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); }
            }
            internal int GetFMFrameCount()
            {
                return AppendQueueFMFrame.Count;
            }
            /// <summary>
            /// Dequeues as many items as were queued at the start, disposes all but the last one
            /// taken and returns that one. It returns null if the queue was empty or the final
            /// dequeue failed. Example: with frames A, B and C queued, A and B are disposed and C
            /// is returned; items added during the loop stay queued.
            /// </summary>
            internal FMFrameData GetTheLatestFMFrame()
            {
                int count = AppendQueueFMFrame.Count;
                while (count > 0)
                {
                    count--;
                    if (AppendQueueFMFrame.TryDequeue(out FMFrameData queueItem))
                    {
                        if (count > 0)
                        {
                            queueItem.Dispose();
                        }
                        else
                        {
                            return queueItem;
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Base for decoders that turn JPEG bytes into FMFrameData delivered through
        /// CallbackAction.
        /// </summary>
        public class FMJPEGDecoder : IDisposable
        {
            public FMJPEGDecoder()
            {

            }

            internal long _disposed;

            internal bool disposed
            {
                get { return Interlocked.Read(ref _disposed) == 1; }
                set { Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }
            }

            /// <summary>
            /// Calls the virtual Dispose, so the subclass override runs.
            /// </summary>
            ~FMJPEGDecoder()
            {
                Dispose();
            }

            public ushort Label = 1001;

            public Action<FMFrameData> CallbackAction;
            public bool Ready = false;
            /// <summary>
            /// Kept from the last JPEG whose header gave a size, and reused when a later header
            /// can't be read.
            /// </summary>
            public int Width = 0;
            public int Height = 0;
            public int OutputWidth = 0;
            public int OutputHeight = 0;
            internal int global_yuvSize = 0;
            internal IntPtr global_yuvPtr = IntPtr.Zero;
            internal IntPtr global_jpegPtr = IntPtr.Zero;
            internal long _Decoding;
            /// <summary>
            /// Pending JPEG inputs; the producer stops adding at two, and only the newest is
            /// decoded.
            /// </summary>
            internal ConcurrentQueue<byte[]> AppendQueueInputJPEGBuffer = new ConcurrentQueue<byte[]>();


            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                Dispose();
            }

            public virtual bool Open(Action<FMFrameData> inputCallback,
            ushort inputLabel)
            {
                return false;
            }

            public virtual void Decode(byte[] inputJPEGBuffer, bool asyncMode)
            {

            }
            /// <summary>
            /// After disposal the frame is disposed and an empty FMFrameData is passed on instead
            /// of null.
            /// </summary>
            public void Callback(FMFrameData frameData)
            {
                if (disposed)
                {
                    frameData.Dispose();
                    CallbackAction.Invoke(new FMFrameData());
                    return;
                }
                CallbackAction.Invoke(frameData);
            }

            internal void GlobalPointerDispose()
            {
                if (global_jpegPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_jpegPtr);
                }
                if (global_yuvPtr != IntPtr.Zero)
                {
                    FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr);
                }
                global_jpegPtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;
            }
            /// <summary>
            /// Same grow-only rule as the encoder's: both buffers share one size that only
            /// increases until GlobalPointerDispose.
            /// </summary>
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
                if (global_jpegPtr == IntPtr.Zero)
                {
                    global_jpegPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize);
                }
            }
            internal bool Decoding
            {
                get { return Interlocked.Read(ref _Decoding) == 1; }
                set { Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value)); }
            }

            internal int GetJPEGCount()
            {
                return AppendQueueInputJPEGBuffer.Count;
            }
            /// <summary>
            /// Same draining rule as GetTheLatestFMFrame, but older arrays are simply dropped,
            /// since byte arrays need no disposal.
            /// </summary>
            internal byte[] GetTheLatestJPEG()
            {
                int count = AppendQueueInputJPEGBuffer.Count;
                while (count > 0)
                {
                    count--;
                    if (AppendQueueInputJPEGBuffer.TryDequeue(out byte[] queueItem))
                    {
                        if (count > 0)
                        {
                            queueItem = null;
                        }
                        else
                        {
                            return queueItem;
                        }
                    }
                }
                return null;
            }

        }

        /// <summary>
        /// The flag is ignored, and both factories return the FMJPEGCorePlatformCommon classes.
        /// </summary>
        public static FMJPEGEncoder CreateEncoder(bool TryHardwareAcceleration)
        {
            return new FMJPEGCorePlatformCommon.FMJPEGEncoder();
        }
        public static FMJPEGDecoder CreateDecoder(bool TryHardwareAcceleration)
        {
            return new FMJPEGCorePlatformCommon.FMJPEGDecoder();
        }


        public const int DefaultPadSize = 4;
    }
}
