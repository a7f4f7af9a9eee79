/*
 * Wraps a native Opus encoder and decoder, reached through P/Invoke into libfmmedia, behind
 * callback-based classes for Unity. CreateEncoder and CreateDecoder return the platform-common
 * subclasses; a caller must Open one before Encode or Decode, and results arrive through the
 * callback given to Open rather than as return values. Each Encode or Decode call queues its input
 * and, unless a worker is already running, starts one that takes only the newest queued buffer, so
 * older input can be dropped under load. Workers reuse two unmanaged buffers that grow on demand
 * and are freed by Dispose, which shares a lock with the per-frame native call. Static helpers
 * compute frame sizes and pack several Opus frames into one length-prefixed byte array and back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvnoTro.FMMedia
{
    // Clean Low Latency Audio Compression API for C#
    public class FMOPUSCore
    {
        /// <summary>
        /// Opus application mode; Open casts the chosen value to int and hands it unchanged to the
        /// native encoder's open call.
        /// </summary>
        public enum StreamMode
        {
            Voip = 0x800,                    /**< Best for most VoIP/videoconference applications where listening quality and intelligibility matter most */
            Audio = 0x801,                  /**< Best for broadcast/high-fidelity application where the decoded audio should be as close as possible to the input */
            Restricted_LowLatency = 0x803 //note: The application can update the application parameter again at any time.
        }

        public enum Errors
        {
            OK = 0,
            BadArg = -1,
            BufferToSmall = -2,
            InternalError = -3,
            InvalidPacket = -4,
            Unimplemented = -5,
            InvalidState = -6,
            AllocFail = -7
        }

        /// <summary>
        /// Holds the state shared by the encoder subclasses: configuration set by Open, the
        /// callback, a disposed flag, a busy flag and two reusable unmanaged buffers. The base
        /// methods do nothing; the working code lives in the subclass.
        /// </summary>
        public class FMOPUSEncoder : IDisposable
        {
            public ushort Label = 2001;

            internal long _disposed = 0;

            /// <summary>
            /// Backed by a long so reads and writes go through Interlocked and are atomic across
            /// the worker task and the caller's thread; true is stored as 1.
            /// </summary>
            internal bool disposed { get => Interlocked.Read(ref _disposed) == 1; set => Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }

            public int InputSamplingRate;
            public int InputChannels;
            public StreamMode InputStreamMode;
            public int MaxPacketSize;

            /// <summary>
            /// Receives every encoded result, including null when a frame failed or the encoder is
            /// disposed.
            /// </summary>
            public Action<byte[]> CallbackAction = null;

            public bool Ready = false;

            public const bool FMOPUSFixedConfiguration = true; // Make sure matching the configuration when connecting sessions.
            public const int FMOPUSFixedSampleRate = 16000;
            public const int FMOPUSFixedChannels = 1;


            /// <summary>
            /// Both unmanaged buffers are allocated with this one size, so the Opus output buffer
            /// is always as large as the largest PCM input seen so far.
            /// </summary>
            internal int global_pcmSize;
            internal nint global_pcmPtr = IntPtr.Zero;
            internal nint global_opusPtr = IntPtr.Zero;
            /// <summary>
            /// Holds PCM buffers waiting for the worker; only the newest one is ever encoded.
            /// </summary>
            internal ConcurrentQueue<byte[]> AppendQueueInputPCM = new ConcurrentQueue<byte[]>();


            internal long _Encoding;

            /// <summary>
            /// True from the moment a worker is started until it has handled its buffer; while set,
            /// new Encode calls only queue their input.
            /// </summary>
            internal bool Encoding { get => Interlocked.Read(ref _Encoding) == 1; set => Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); }

            /// <summary>
            /// Runs the virtual Dispose, so a subclass frees its native encoder even if the caller
            /// never disposed it.
            /// </summary>
            ~FMOPUSEncoder()
            {
                this.Dispose();
            }
            public virtual void Dispose()
            {

            }
            public virtual void Release()
            {

            }
            /// <summary>
            /// Close and Dispose are the same operation; the decoder's Open relies on this to tear
            /// down a previous session.
            /// </summary>
            public virtual void Close()
            {
                Dispose();
            }
            public virtual bool Open(int inputSamplingRate, int inputChannels, StreamMode inputStreamMode, int inputMaxPacketSize, System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                return false;
            }
            public virtual void Encode(byte[] inputPcmSamples, int inputFrameCount, int pcmBitDepth = 16, bool combineMultipleOpusFrames = false, bool asyncMode = true)
            {

            }
            /// <summary>
            /// After disposal the consumer gets null instead of the frame, so a null in the
            /// callback can mean either a disposed encoder or a frame that failed to encode.
            /// </summary>
            public void Callback(byte[] opusFrame)
            {
                if (disposed == true)
                {
                    opusFrame = null;
                    CallbackAction.Invoke(null);
                    return;
                }
                CallbackAction.Invoke(opusFrame);
            }
            /// <summary>
            /// Counts samples per channel in a PCM buffer: 640 bytes of 16-bit mono gives 640 / (2
            /// * 1) = 320; any trailing partial sample is dropped by integer division.
            /// </summary>
            public int FrameCount(byte[] pcmSamples, int pcmBitDepth = 16)
            {
                int bytesPerSample = (pcmBitDepth / 8) * InputChannels;
                return (pcmSamples.Length / bytesPerSample);
            }

            /// <summary>
            /// Frees both buffers and resets the size to 0, so the next allocation starts from
            /// scratch.
            /// </summary>
            internal void GlobalPointerDispose()
            {
                if (global_opusPtr != IntPtr.Zero)
                    FMCoreTools.FMMarshal.FreeHGlobal(global_opusPtr);

                if (global_pcmPtr != IntPtr.Zero)
                    FMCoreTools.FMMarshal.FreeHGlobal(global_pcmPtr);

                global_opusPtr = IntPtr.Zero;
                global_pcmPtr = IntPtr.Zero;
                global_pcmSize = 0;

            }
            /// <summary>
            /// Grows only: with buffers of 640 bytes, a request for 320 reuses them, while a
            /// request for 1280 frees both and allocates two new 1280-byte buffers. Either pointer
            /// that is zero is allocated again at the current size.
            /// </summary>
            internal void GlobalPointerAllocation(int length)
            {
                if (global_pcmSize < length)
                {
                    GlobalPointerDispose();
                    global_pcmSize = length;
                }
                if (global_pcmPtr == IntPtr.Zero)
                    global_pcmPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_pcmSize);

                if (global_opusPtr == IntPtr.Zero)
                    global_opusPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_pcmSize);
            }

            internal int GetPCMCount()
            {
                return AppendQueueInputPCM.Count;
            }
            /// <summary>
            /// Drains the whole queue and returns the last buffer taken, so every older buffer is
            /// discarded; returns null when the queue is empty.
            /// </summary>
            internal byte[] GetTheLatestPCM()
            {
                byte[] pcm = null;
                while (AppendQueueInputPCM.TryDequeue(out byte[] dequeuedPCM))
                {
                    pcm = dequeuedPCM;
                }
                return pcm;
            }

        }
        /// <summary>
        /// Decoder counterpart of the encoder base class, with the same disposed flag, busy flag,
        /// buffer growth and latest-only queue draining.
        /// </summary>
        public class FMOPUSDecoder : IDisposable
        {
            public ushort Label = 2001;

            internal long _disposed = 0;
            internal bool disposed { get => Interlocked.Read(ref _disposed) == 1; set => Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }

            public Action<byte[]> CallbackAction = null;

            public bool Ready = false;

            public int InputSamplingRate;
            public int InputChannels;


            internal int global_pcmSize;
            internal nint global_pcmPtr = IntPtr.Zero;
            internal nint global_opusPtr = IntPtr.Zero;
            internal ConcurrentQueue<byte[]> AppendQueueInputOPUSBuffer = new ConcurrentQueue<byte[]>();


            internal long _Decoding;


            /// <summary>
            /// Set when a decode worker starts and cleared by that worker just before it calls
            /// back.
            /// </summary>
            internal bool Decoding
            {
                get => Interlocked.Read(ref _Decoding) == 1;
                set => Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value));
            }

            ~FMOPUSDecoder()
            {
                this.Dispose();
            }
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
            public virtual bool Open(int inputSamplingRate, int inputChannels, System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                return false;
            }
            public virtual void Decode(byte[] inputOpusData, int inputFrameSize, int pcmBitDepth = 16, bool inputMultipleFrames = false, bool asyncMode = true)
            {

            }

            /// <summary>
            /// As with the encoder, a disposed decoder delivers null to the callback.
            /// </summary>
            public void Callback(byte[] pcmData)
            {
                if (disposed == true)
                {
                    pcmData = null;
                    CallbackAction.Invoke(null);
                    return;
                }
                CallbackAction.Invoke(pcmData);
            }
            internal void GlobalPointerDispose()
            {
                if (global_opusPtr != IntPtr.Zero)
                    FMCoreTools.FMMarshal.FreeHGlobal(global_opusPtr);
                if (global_pcmPtr != IntPtr.Zero)
                    FMCoreTools.FMMarshal.FreeHGlobal(global_pcmPtr);

                global_opusPtr = IntPtr.Zero;
                global_pcmPtr = IntPtr.Zero;
                global_pcmSize = 0;

            }
            /// <summary>
            /// Both buffers share one size, so DecodeFrame requests the larger of the PCM output
            /// and the Opus input it needs.
            /// </summary>
            internal void GlobalPointerAllocation(int length)
            {
                if (global_pcmSize < length)
                {
                    GlobalPointerDispose();
                    global_pcmSize = length;
                }
                if (global_pcmPtr == IntPtr.Zero)
                    global_pcmPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_pcmSize);

                if (global_opusPtr == IntPtr.Zero)
                    global_opusPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_pcmSize);
            }

            internal int GetOPUSCount()
            {
                return AppendQueueInputOPUSBuffer.Count;
            }
            /// <summary>
            /// Returns the newest queued Opus buffer and discards the rest; null if nothing was
            /// queued.
            /// </summary>
            internal byte[] GetTheLatestOPUS()
            {
                byte[] opus = null;
                while (AppendQueueInputOPUSBuffer.TryDequeue(out byte[] dequeuedOPUS))
                {
                    opus = dequeuedOPUS;
                }
                return opus;
            }
        }


        /// <summary>
        /// Returns a fixed packet size limit for callers to pass to the encoder's Open; nothing in
        /// this class enforces it.
        /// </summary>
        public static int GetMaxPacketSize()
        {
            return 1436;
        }
        public static int GetFrameSize(int inputSampleRate)
        {
            return GetFrameSize(inputSampleRate, FMMediaAudioFrameDuration.Frame20ms);
        }
        /// <summary>
        /// Samples per channel in one frame: the rate divided by 1000 gives samples per
        /// millisecond, multiplied by the integer value of the duration enum. At 16000 Hz that is
        /// 16 samples per unit of the enum value. Only 8000, 16000, 24000 and 48000 pass the
        /// switch; any other rate throws ArgumentException.
        /// </summary>
        public static int GetFrameSize(int inputSampleRate, FMMediaAudioFrameDuration frameDuration)
        {
            switch (inputSampleRate)
            {
                case 8000:
                case 16000:
                case 24000:
                case 48000:
                    return (int)(inputSampleRate / 1000.0 * (int)frameDuration);
            }
            throw new ArgumentException(string.Format("Unsupported sample rate: {0}", inputSampleRate));
        }
        /// <summary>
        /// Bytes in one PCM frame: 320 samples, 1 channel, 16-bit gives 320 * 1 * 2 = 640.
        /// </summary>
        public static int GetFrameByteCount(int inputFrameCount, int inputChannels, int pcmBitDepth)
        {
            return inputFrameCount * inputChannels * (pcmBitDepth / 8);
        }
        /// <summary>
        /// The division is integer before the float cast, so this is simply how many whole frames
        /// fit in one second: 16000 / 320 = 50.
        /// </summary>
        public static int GetTargetChunks(int inputSampleRate, int inputFrameSize)
        {
            return Mathf.FloorToInt((float)(inputSampleRate / inputFrameSize));
        }
        /// <summary>
        /// Packs chunks as a 4-byte length written by BitConverter followed by the chunk bytes, in
        /// list order. Chunks of 3 and 5 bytes produce 4 + 3 + 4 + 5 = 16 bytes; an empty list
        /// produces an empty array.
        /// </summary>
        public static byte[] EncodeMultipleByteArrays(List<byte[]> byteArrays)
        {
            using (MemoryStream msEncoding = new MemoryStream())
            {
                foreach (byte[] chunk in byteArrays)
                {
                    // Any chunk over 65535 bytes aborts the whole pack with an exception; nothing
                    // is returned.
                    if (chunk.Length > 65535)
                        throw new InvalidOperationException("Chunk size exceeds 65535 bytes.");

                    // Write the chunk size as an integer (int32) with 4 bytes
                    byte[] lengthPrefix = BitConverter.GetBytes(chunk.Length);
                    msEncoding.Write(lengthPrefix, 0, 4);  // Writing 4 bytes for the size
                    msEncoding.Write(chunk, 0, chunk.Length);
                }
                return msEncoding.ToArray();
            }
        }
        /// <summary>
        /// Reverses EncodeMultipleByteArrays by reading a 4-byte length and then that many bytes
        /// until the stream ends. An empty input yields an empty list.
        /// </summary>
        public static List<byte[]> DecodeMultipleByteArrays(byte[] encodedData)
        {
            List<byte[]> byteArrays = new List<byte[]>();
            try
            {
                using (MemoryStream msDecoding = new MemoryStream(encodedData))
                {
                    BinaryReader reader = new BinaryReader(msDecoding);

                    // Read the chunks
                    while (msDecoding.Position < msDecoding.Length)
                    {
                        // Read the 4-byte length prefix
                        int chunkSize = reader.ReadInt32();
                        // If fewer bytes remain than the prefix claims, BinaryReader returns a
                        // shorter chunk rather than throwing.
                        byte[] chunk = reader.ReadBytes(chunkSize);
                        byteArrays.Add(chunk);  // Add the decoded chunk
                    }
                }
            }
            catch
            {
                // A prefix cut short or a negative length throws inside the loop, and the whole
                // result becomes null, not a partial list.
                byteArrays = null;  // Handle invalid encoded data
            }

            return byteArrays;
        }
        /// <summary>
        /// Callers get the platform-common implementation typed as the base class, so they use only
        /// the virtual Open, Encode and Dispose members.
        /// </summary>
        public static FMOPUSCore.FMOPUSEncoder CreateEncoder()
        {
            return new FMOPUSCorePlatformCommon.FMOPUSEncoder();
        }
        public static FMOPUSCore.FMOPUSDecoder CreateDecoder()
        {
            return new FMOPUSCorePlatformCommon.FMOPUSDecoder();
        }
    }

    /// <summary>
    /// Implements encoder and decoder over the native library; each instance owns one native handle
    /// created in Open and closed in Dispose.
    /// </summary>
    public class FMOPUSCorePlatformCommon
    {
        #region external C
        /// <summary>
        /// All imports below bind to this native library with the C calling convention; handles are
        /// opaque pointers passed back unchanged.
        /// </summary>
        const string libName = "libfmmedia";

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_encoder_create")]
        internal static extern nint fmopus_encoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_encoder_open")]
        internal static extern int fmopus_encoder_open(nint encoder, int Fs, int channels, int inputMode, int maxPacketSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_encoder_close")]
        internal static extern void fmopus_encoder_close(nint encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_encoder_encode")]
        internal static extern int fmopus_encoder_encode(nint encoder, nint pcmPtr, int pcmSize, nint data, int frameSize, int pcmBitDepth);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_decoder_create")]
        internal static extern nint fmopus_decoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_decoder_open")]
        internal static extern int fmopus_decoder_open(nint decoder, int Fs, int channels);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_decoder_close")]
        internal static extern void fmopus_decoder_close(nint decoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fmopus_decoder_decode")]
        internal static extern int fmopus_decoder_decode(nint decoder, nint opusPtr, int opusSize, nint pcmData, int frameSize, int pcmBitDepth);
        #endregion
        /// <summary>
        /// Encoder whose Open creates a native handle, whose Encode splits PCM into frames, and
        /// whose EncodeFrame runs one native encode under the object's lock.
        /// </summary>
        public class FMOPUSEncoder : FMOPUSCore.FMOPUSEncoder
        {
            private nint encoder = IntPtr.Zero;
            /// <summary>
            /// Synchronized with EncodeFrame, so a frame being encoded is finished before the
            /// native encoder and its buffers are released.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                // Makes Dispose idempotent, so the finalizer and an explicit Close never close the
                // native encoder twice.
                if (disposed) return;
                disposed = true;
                try
                {
                    if (encoder != IntPtr.Zero)
                    {
                        fmopus_encoder_close(encoder);
                        encoder = IntPtr.Zero;
                    }
                    GlobalPointerDispose();
                }
                finally
                {
                    // In the finally block so the finalizer is suppressed even when the native
                    // close or a buffer free throws.
                    System.GC.SuppressFinalize(this);
                }
            }
            /// <summary>
            /// Stores the configuration and callback before validating, so they keep the rejected
            /// values when an exception is thrown.
            /// </summary>
            public override bool Open(int inputSamplingRate, int inputChannels, FMOPUSCore.StreamMode inputStreamMode, int inputMaxPacketSize, System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                CallbackAction = inputCallback;

                InputSamplingRate = inputSamplingRate;
                InputChannels = inputChannels;
                InputStreamMode = inputStreamMode;
                MaxPacketSize = inputMaxPacketSize;

                bool result = false;
                // Rates outside 8000, 12000, 16000, 24000 and 48000 throw instead of returning
                // false.
                if (InputSamplingRate != 8000 && InputSamplingRate != 12000 && InputSamplingRate != 16000 && InputSamplingRate != 24000 && InputSamplingRate != 48000)
                {
                    throw new ArgumentOutOfRangeException("inputSamplingRate");
                }

                if (InputChannels != 1 && InputChannels != 2)
                {
                    throw new ArgumentOutOfRangeException("inputChannels");
                }

                // A closed encoder opens again: its callbacks and its finalizer come back, and a
                // second Open releases the native encoder of the first.
                if (disposed) { disposed = false; GC.ReRegisterForFinalize(this); }
                if (encoder != IntPtr.Zero) fmopus_encoder_close(encoder);
                encoder = fmopus_encoder_create();
                // Success means the native open returned 0; any other value leaves Ready false
                // while the new handle stays assigned.
                if (fmopus_encoder_open(encoder, InputSamplingRate, InputChannels, (int)InputStreamMode, MaxPacketSize) == 0)
                    result = true;

                Debug.Log("FMOPUS_COMMON(encoder): " + result.ToString() + " | " + InputSamplingRate.ToString() + " | " + InputChannels.ToString());
                Ready = result;
                return result;
            }
            public override void Encode(byte[] inputPcmSamples, int inputFrameCount, int pcmBitDepth = 16, bool combineMultipleOpusFrames = false, bool asyncMode = true)
            {
                EncodePCMToOPUS(inputPcmSamples, inputFrameCount, pcmBitDepth, combineMultipleOpusFrames, asyncMode);
            }

            //main
            public void EncodePCMToOPUS(byte[] inputPcmSamples, int inputFrameCount, int pcmBitDepth = 16, bool combineMultipleOpusFrames = false, bool asyncMode = true)
            {
                if (encoder == IntPtr.Zero)
                {
                    return;
                }
                // Caps the queue: with two or more buffers already waiting, this call's PCM is
                // dropped, though it may still start a worker on what is queued.
                if (GetPCMCount() < 2)
                {
                    AppendQueueInputPCM.Enqueue(inputPcmSamples);
                }
                // Only one worker runs at a time; the frame count and bit depth of the call that
                // starts it are applied to whichever buffer it dequeues.
                if (Encoding == false)
                {
                    Encoding = true;
                    if (asyncMode)
                    {
                        Task.Run(() =>
                        {
                            EncodePCMToMultipleOPUSTask(GetTheLatestPCM(), inputFrameCount, pcmBitDepth, combineMultipleOpusFrames);
                        });
                    }
                    else
                    {
                        // In synchronous mode the callbacks have all run on the caller's thread
                        // before this method returns.
                        EncodePCMToMultipleOPUSTask(GetTheLatestPCM(), inputFrameCount, pcmBitDepth, combineMultipleOpusFrames);
                    }
                }
            }

            /// <summary>
            /// Splits the buffer into inputFrameCount equal chunks: 1280 bytes with a count of 2
            /// gives two 640-byte chunks. Bytes left over from the integer division are never
            /// encoded.
            /// </summary>
            private void EncodePCMToMultipleOPUSTask(byte[] inputPcmSamples, int inputFrameCount, int pcmBitDepth = 16, bool combineMultipleOpusFrames = false)
            {
                int chunkSize = inputPcmSamples.Length / inputFrameCount;
                // One chunk array is reused for every frame, so each chunk is overwritten by the
                // next copy once EncodeFrame returns.
                byte[] currentChunk = new byte[chunkSize];
                if (combineMultipleOpusFrames)
                {
                    List<byte[]> listArrayToCombine = new List<byte[]>();
                    for (int i = 0; i < inputFrameCount; i++)
                    {
                        Buffer.BlockCopy(inputPcmSamples, i * chunkSize, currentChunk, 0, currentChunk.Length);
                        byte[] opus = EncodeFrame(currentChunk, pcmBitDepth);
                        // A frame that failed to encode is left out of the combined packet.
                        if (opus != null) listArrayToCombine.Add(opus);
                    }
                    // Sends one packet holding every successful frame in the length-prefixed
                    // format that DecodeMultipleByteArrays reads.
                    Callback(FMOPUSCore.EncodeMultipleByteArrays(listArrayToCombine));
                }
                else
                {
                    for (int i = 0; i < inputFrameCount; i++)
                    {
                        Buffer.BlockCopy(inputPcmSamples, i * chunkSize, currentChunk, 0, currentChunk.Length);
                        // Each frame is sent on its own, including null when that frame failed to
                        // encode.
                        Callback(EncodeFrame(currentChunk, pcmBitDepth));
                    }

                }
                // Cleared only after all callbacks, so Encode calls made from inside a callback
                // only queue their input.
                Encoding = false;
            }

            /// <summary>
            /// Uses the same object lock as Dispose, so the native handle and buffers cannot be
            /// freed mid-encode.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            private byte[] EncodeFrame(byte[] inputPcmSamples, int pcmBitDepth = 16)
            {
                if (disposed)
                    return null;

                int sampleSize = pcmBitDepth / 8;
                // Native frame size is samples per channel: 640 bytes, mono, 16-bit gives 640 / 1
                // / 2 = 320.
                int frameCount = inputPcmSamples.Length / InputChannels / sampleSize;

                GlobalPointerAllocation(inputPcmSamples.Length);
                byte[] encodedOpusData = null;
                try
                {
                    // The returned pointer is stored back, so the buffer used for the native call
                    // is whatever ConvertToIntPtr hands back.
                    global_pcmPtr = FMCoreTools.ConvertToIntPtr(inputPcmSamples, global_pcmPtr);
                    int opusByteSize = fmopus_encoder_encode(encoder, global_pcmPtr, inputPcmSamples.Length, global_opusPtr, frameCount, pcmBitDepth);
                    // A zero or negative result is treated as failure and leaves the frame null.
                    if (opusByteSize > 0)
                        encodedOpusData = FMCoreTools.ConvertToByteArray(global_opusPtr, opusByteSize);
                }
                catch (System.Exception e)
                {
                    Debug.LogError(e.ToString());
                }
                return encodedOpusData;
            }
        }
        /// <summary>
        /// Decoder whose Open always rebuilds the native handle, and whose Decode may unpack
        /// several length-prefixed Opus frames into one PCM buffer.
        /// </summary>
        public class FMOPUSDecoder : FMOPUSCore.FMOPUSDecoder
        {
            private nint decoder = IntPtr.Zero;

            /// <summary>
            /// Synchronized with DecodeFrame, so a frame being decoded is finished before the
            /// native decoder and its buffers are released.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                // Idempotent like the encoder's Dispose, so Close in Open and a later finalizer do
                // not double-close.
                if (disposed) return;
                disposed = true;
                try
                {
                    if (decoder != IntPtr.Zero)
                    {
                        fmopus_decoder_close(decoder);
                        decoder = IntPtr.Zero;
                    }
                    GlobalPointerDispose();
                }
                finally
                {
                    System.GC.SuppressFinalize(this);
                }
            }
            public override bool Open(int inputSamplingRate, int inputChannels, System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                CallbackAction = inputCallback;

                InputSamplingRate = inputSamplingRate;
                InputChannels = inputChannels;

                // Tears down any previous native decoder and buffers; on a fresh instance this
                // also runs Dispose, which finds nothing to free.
                if (disposed == false) Close();

                disposed = false;
                // Close suppressed the finalizer of this object, which now holds a new decoder.
                GC.ReRegisterForFinalize(this);

                bool result = false;
                if (InputSamplingRate != 8000 && InputSamplingRate != 12000 && InputSamplingRate != 16000 && InputSamplingRate != 24000 && InputSamplingRate != 48000)
                {
                    // Invalid rate or channels return false without throwing, leaving the decoder
                    // handle zero and Ready at its previous value.
                    return result;
                }

                if (InputChannels != 1 && InputChannels != 2)
                {
                    return result;
                }

                decoder = fmopus_decoder_create();
                // As with the encoder, only a native return of 0 counts as success.
                if (fmopus_decoder_open(decoder, InputSamplingRate, InputChannels) == 0)
                    result = true;


                Debug.Log("FMOPUS_COMMON(decoder): " + result.ToString() + " | " + InputSamplingRate.ToString() + " | " + InputChannels.ToString());
                Ready = result;
                return result;
            }
            public override void Decode(byte[] inputOpusData, int inputFrameSize, int pcmBitDepth = 16, bool inputMultipleFrames = false, bool asyncMode = true)
            {
                DecodeOPUSToPCMAsync(inputOpusData, inputFrameSize, pcmBitDepth, inputMultipleFrames, asyncMode);
            }

            //main
            private async void DecodeOPUSToPCMAsync(byte[] inputOpusData, int inputFrameSize, int pcmBitDepth = 16, bool inputMultipleFrames = false, bool asyncMode = true)
            {
                if (decoder == IntPtr.Zero)
                {
                    return;
                }
                // Unlike the encoder there is no cap: every packet is queued, but only the newest
                // is decoded when a worker starts.
                AppendQueueInputOPUSBuffer.Enqueue(inputOpusData);
                if (Decoding == false)
                {
                    Decoding = true;
                    if (asyncMode)
                    {
                        Task.Run(() =>
                        {
                            DecodeMultipleFramesTask(GetTheLatestOPUS(), inputFrameSize, pcmBitDepth, inputMultipleFrames);
                        });
                    }
                    else
                    {
                        DecodeMultipleFramesTask(GetTheLatestOPUS(), inputFrameSize, pcmBitDepth, inputMultipleFrames);
                    }
                }
                await FMCoreTools.AsyncTask.Yield();
            }
            /// <summary>
            /// Three frames of 320 samples, mono, 16-bit decode to 3 * 640 = 1920 bytes in frame
            /// order; frames that fail are skipped, and a packet that cannot be unpacked gives
            /// null.
            /// </summary>
            private void DecodeMultipleFramesTask(byte[] inputOpusData, int inputFrameSize, int pcmBitDepth = 16, bool inputMultipleFrames = false)
            {
                byte[] pcm = null;
                if (inputMultipleFrames)
                {
                    List<byte[]> opusFrames = FMOPUSCore.DecodeMultipleByteArrays(inputOpusData);
                    if (opusFrames != null)
                    {
                        List<byte> combinedPcm = new List<byte>();
                        foreach (var opusFrame in opusFrames)
                        {
                            byte[] decodedPcm = DecodeFrame(opusFrame, inputFrameSize, pcmBitDepth);
                            if (decodedPcm != null)
                            {
                                combinedPcm.AddRange(decodedPcm);
                            }
                        }
                        pcm = combinedPcm.ToArray();
                    }
                }
                else
                {
                    pcm = DecodeFrame(inputOpusData, inputFrameSize, pcmBitDepth);
                }
                // Cleared before the callback, so a Decode call made from inside the callback can
                // start the next worker.
                Decoding = false;
                Callback(pcm);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            private byte[] DecodeFrame(byte[] inputOpusData, int inputFrameSize, int pcmBitDepth = 16)
            {
                // Unlike EncodeFrame, which returns null, this throws when disposed, ending the
                // whole multi-frame task.
                if (disposed)
                    throw new ObjectDisposedException("OpusDecoder");

                int sampleSize = pcmBitDepth / 8;
                int frameCount = inputFrameSize;
                // Expected PCM bytes: a frame size of 320, mono, 16-bit gives 640.
                int chunkSize = frameCount * InputChannels * sampleSize;

                // One size serves both buffers, so it must fit the PCM output and the Opus input:
                // a 60-byte packet with a 640-byte frame allocates 640 bytes each.
                GlobalPointerAllocation(Math.Max(chunkSize, inputOpusData.Length));

                byte[] decodedPCMData = null;
                try
                {
                    global_opusPtr = FMCoreTools.ConvertToIntPtr(inputOpusData, global_opusPtr);
                    // The native call returns decoded samples per channel, which are converted
                    // back to bytes with the channel count and sample size.
                    int decodedFrameCount = fmopus_decoder_decode(decoder, global_opusPtr, inputOpusData.Length, global_pcmPtr, frameCount, pcmBitDepth);
                    if (decodedFrameCount > 0)
                        decodedPCMData = FMCoreTools.ConvertToByteArray(global_pcmPtr, (decodedFrameCount * InputChannels * sampleSize));
                }
                catch (System.Exception e)
                {
                    Debug.Log("EX: " + e);
                }
                return decodedPCMData;
            }
        }
    }
    public class FMOPUSCorePlatformWebGL
    {

    }
}
