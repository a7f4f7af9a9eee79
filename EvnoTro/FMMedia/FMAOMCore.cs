using System;
using System.Collections.Concurrent;



namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Static helpers for AV1 streams: inspecting OBU headers, cutting single OBUs out of a frame,
    /// and creating platform encoders and decoders.
    /// </summary>
    public static class FMAOMCore
    {
        public static float timerStart = 0f;
        public static int encodedFrames = 0, decodedFrames = 0;

        /// <summary>
        /// Reads one unsigned LEB128 value starting at offset, stopping after maxSize or 8 bytes.
        /// Returns the count of bytes read, or 0 with value 0 if no terminating byte was found
        /// within those limits.
        /// </summary>
        private static int GetLeb128Size(byte[] buffer, int offset, int maxSize, out ulong value)
        {
            value = 0;
            int bytesRead = 0;
            int shift = 0;

            // Leb128 most often be up to 8 bytes for AV1
            while (bytesRead < maxSize && bytesRead < 8)
            {
                byte currentByte = buffer[offset + bytesRead];
                // Each byte holds 7 payload bits, least significant group first. For example 0xE5
                // 0x8E 0x26 reads as 0x65 + (0x0E << 7) + (0x26 << 14) = 624485.
                value |= (ulong)(currentByte & 0x7F) << shift;
                bytesRead++;

                if ((currentByte & 0x80) == 0) // If MSB is 0, we stop
                {
                    return bytesRead;
                }

                shift += 7;
            }

            // if we're here, it's invalid or if we get to the end of our buffer
            value = 0;
            return 0;
        }

        // Check AV1 Sequence Header
        public static bool IsFirstOBUSequenceHeader(byte[] data)
        {
            // Three bytes are needed because the header byte may sit at index 2, after the 0x12
            // 0x00 prefix.
            if (data == null || data.Length < 3)
            {
                return false;
            }

            byte obuHeader = data[0]; // first byte contains the OBU Header
            // A frame that starts with 0x12 0x00 is treated as prefixed, so the type is read from
            // the third byte. A 0x12 header byte is itself type 2 with a size field, and 0x00 is a
            // zero size.
            if (data[0] == 0x12 && data[1] == 0x00) { obuHeader = data[2]; } // this is our stream start bytes assumption

            // The type sits in bits 3 to 6 of the header byte. For example 0x0A >> 3 = 1, which is
            // a sequence header.
            int obuType = (obuHeader >> 3) & 0x0F; // OBU type at bits 1-4
            return obuType == (int)FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER;
        }

        /// <summary>
        /// Finds the first OBU of the requested type and copies it, including its header, any
        /// extension byte and its size field, into obuData. Returns false on a malformed size, an
        /// OBU without a size field, or no match. A null input throws.
        /// </summary>
        public static bool ExtractAV1OBU(byte[] input, FMAOM_OBU_TYPE OBUType, out byte[] obuData)
        {
            obuData = null;
            // A leading 0x12 0x00 pair is skipped so the scan starts at the first real OBU.
            int offset = ((input.Length >= 2) && (input[0] == 0x12) && (input[1] == 0x00)) ? 2 : 0;

            while (offset < input.Length)
            {
                // Check if there are enough bytes for OBU header and size
                if (offset + 1 > input.Length)
                {
                    return false;
                }

                byte obuHeader = input[offset++];
                int obuType = (obuHeader >> 3) & 0x0F; // OBU type at bits 1-4
                // Without a size field the OBU's length cannot be known, so the scan stops with
                // false.
                bool hasSizeField = (obuHeader & 0x02) != 0; // Bit 1
                bool isExtensionPresent = (obuHeader & 0x04) != 0; // Bit 2

                // Handle extension header if present
                if (isExtensionPresent)
                {
                    if (offset + 1 > input.Length)
                    {
                        return false;
                    }
                    offset++; // Skip extension byte
                }

                // the size field must be present
                if (!hasSizeField) { return false; }

                // Read OBU size (leb128 encoded)
                int obuSize = 0;
                int shift = 0;
                int sizeStart = offset;
                while (offset < input.Length)
                {
                    byte currentByte = input[offset++];
                    // Each LEB128 group of 7 bits is shifted into place, with the first byte
                    // lowest.
                    obuSize |= (currentByte & 0x7F) << shift;
                    if ((currentByte & 0x80) == 0)
                    {
                        break;
                    }
                    shift += 7;
                    // The loop is capped at five size bytes, shift 0 to 28, so the value stays
                    // within an int.
                    if ((shift) > 28)
                    {
                        return false; // Prevent overflow for large sizes
                    }
                }

                // Validate OBU size
                if (obuSize < 0 || offset + obuSize > input.Length)
                {
                    return false;
                }

                int payloadStart = offset;
                int payloadEnd = offset + obuSize;

                // Check if this is the OBU we're interested in
                if (obuType == (int)OBUType)
                {
                    // sizeStart - 1 points at the header byte when no extension byte is present,
                    // and at the extension byte when one is, so the extension step counts back one
                    // more. The leb128 size field lies between sizeStart and payloadStart and is
                    // already inside the copied range.
                    int obuStart = sizeStart - 1;   // Start of OBU header

                    // Include extension header if present
                    if (isExtensionPresent) { obuStart--; }

                    // Clamping to 0 keeps Array.Copy in range when the computed start falls before
                    // the buffer.
                    if (obuStart < 0)
                    {
                        obuStart = 0;
                    }

                    int bsize = payloadEnd - obuStart;

                    // exit if buffer overflows
                    if (obuStart + bsize > input.Length) { return false; }

                    // copying data
                    obuData = new byte[bsize];
                    Array.Copy(input, obuStart, obuData, 0, bsize);

                    return true;
                }

                // Skip to the next OBU
                offset += obuSize;
            }

            return false; // No matching OBU found
        }

        /// <summary>
        /// Reports whether a frame holds a shown key frame that a sequence header precedes. It also
        /// sets width and height from the first pair of 16-bit values in the frame payload that
        /// falls within 8192x4320. Both stay 0 when no pair qualifies, while the result is still
        /// true.
        /// </summary>
        public static bool IsAV1Keyframe(byte[] av1Frame, out int width, out int height)
        {
            string text = "OBU Type: ";

            width = 0;
            height = 0;

            bool FrameSuspect = false;


            // Frames under 4 bytes return false before any parsing.
            if (av1Frame.Length < 4)
            {
                return false; // Buffer too small to contain OBU headers
            }

            int offset = ((av1Frame.Length >= 2) && (av1Frame[0] == 0x12) && (av1Frame[1] == 0x00)) ? 2 : 0;
            while (offset < av1Frame.Length)
            {
                // Check if there are enough bytes for OBU header and size
                if (offset + 1 > av1Frame.Length)
                {
                    break; // Incomplete OBU header
                }

                byte obuHeader = av1Frame[offset++];
                FMAOM_OBU_TYPE obuType = (FMAOM_OBU_TYPE)((obuHeader >> 3) & 0x0F); // OBU type at bits 1-4
                bool hasExtensionHeader = (obuHeader & 0x04) != 0; // Bit 2
                // The OBU is parsed only when it has a size field. Otherwise offset does not
                // advance past the payload, and the next byte is read as a new header.
                bool hasSizeField = (obuHeader & 0x02) != 0; // Bit 1

                // Skip extension header if present
                if (hasExtensionHeader)
                {
                    if (offset + 1 > av1Frame.Length)
                    {
                        break; // Incomplete extension header
                    }
                    offset++; // Skip extension byte
                }

                if (hasSizeField)
                {
                    // Parse OBU size (leb128 encoded)
                    int obuSize = 0;
                    int shift = 0;
                    while (offset < av1Frame.Length)
                    {
                        byte currentByte = av1Frame[offset++];
                        obuSize |= (currentByte & 0x7F) << shift;
                        if ((currentByte & 0x80) == 0)
                        {
                            break; // End of leb128
                        }
                        shift += 7;
                        if ((shift) > 28)
                        {
                            return false; // Prevent overflow for large sizes
                        }
                    }

                    // The log shows the OBU types collected so far and a hex dump taken through
                    // FMMediaCore.GetHex with length 100.
                    UnityEngine.Debug.Log(text + " | " + FMMediaCore.GetHex(av1Frame, 100));

                    // Validate OBU size
                    if (obuSize < 0 || offset + obuSize > av1Frame.Length)
                    {
                        return false; // Invalid OBU size
                    }

                    int payloadstart = offset;
                    int payloadend = offset + obuSize;


                    text += obuType.ToString() + " | ";

                    // Check OBU type
                    if (obuType == FMAOM_OBU_TYPE.OBU_SEQUENCE_HEADER) // OBU_SEQUENCE_HEADER = 1
                    {
                        // A key frame counts only when a sequence header comes earlier in the same
                        // buffer.
                        FrameSuspect = true;
                    }

                    if (obuType == FMAOM_OBU_TYPE.OBU_FRAME_HEADER || obuType == FMAOM_OBU_TYPE.OBU_FRAME) // OBU_FRAME_HEADER = 3 || OBU_FRAME = 6
                    {
                        int frameOffset = payloadstart;
                        // Read frame header byte
                        if (frameOffset + 1 > av1Frame.Length)
                        {
                            break; // Incomplete frame header
                        }
                        byte frameHeader = av1Frame[frameOffset++];
                        // The first payload byte starts with show_existing_frame (bit 7), then the
                        // frame type (bits 5-6) and the show flag (bit 4).
                        int frameType = (frameHeader >> 5) & 0x03; // Frame type at bits 5-6
                        bool showFrame = (frameHeader >> 4 & 0x01) != 0; // Show frame at bit 4

                        if (frameType == 0 && showFrame) // KEY_FRAME = 0
                        {
                            // Check if a keyframe is suspected, otherwise return false.
                            if (!FrameSuspect)
                            {
                                return false; // false positive of Key Frame
                            }

                            // Look for frame dimensions in frame header or subsequent data
                            for (int i = frameOffset; i + 3 < payloadend; i++)
                            {
                                // Simplified: Assume dimensions are encoded as 16-bit values
                                int w = (av1Frame[i] << 8 | av1Frame[i + 1]) + 1; // Max width (16-bit)
                                // Each value is stored minus one. For example, bytes 0x07 0x7F
                                // give 1919 + 1 = 1920.
                                int h = (av1Frame[i + 2] << 8 | av1Frame[i + 3]) + 1; // Max height (16-bit)

                                // Validate dimensions (example thresholds)
                                if (w > 0 && w <= 8192 && h > 0 && h <= 4320)
                                {
                                    width = w;
                                    height = h;
                                    UnityEngine.Debug.Log(text + " | " + FMMediaCore.GetHex(av1Frame, 100));
                                    return true;
                                }
                            }

                            UnityEngine.Debug.Log(text + " | " + FMMediaCore.GetHex(av1Frame, 100));
                            return true; // Keyframe found
                        }
                    }

                    // Skip to the next OBU
                    offset += obuSize;
                }


            }

            return false; // Keyframe not found
        }

        public enum FMAOM_OBU_TYPE
        {
            OBU_RESERVED_0 = 0,
            OBU_SEQUENCE_HEADER = 1,
            OBU_TEMPORAL_DELIMITER = 2,
            OBU_FRAME_HEADER = 3,
            OBU_TILE_GROUP = 4,
            OBU_METADATA = 5,
            OBU_FRAME = 6,
            OBU_REDUNDANT_FRAME_HEADER = 7,
            OBU_TILE_LIST = 8,
            OBU_RESERVED_9 = 9,
            OBU_RESERVED_10 = 10,

            OBU_RESERVED_11 = 11,
            OBU_RESERVED_12 = 12,
            OBU_RESERVED_13 = 13,
            OBU_RESERVED_14 = 14,
            OBU_PADDING = 15
        }

        /// <summary>
        /// Hardware acceleration selects the Windows encoder. Otherwise the common one is returned.
        /// </summary>
        public static FMAOMCore.FMAOMEncoder CreateFMAOMEncoder(bool useHardwareAcceleration = false)
        {
            if (useHardwareAcceleration)
            {
                return new FMAOMCorePlatformWindows.FMAOMEncoder();
            }
            else
            {
                return new FMAOMCorePlatformCommon.FMAOMEncoder();
            }
        }


        /// <summary>
        /// The flag is ignored, and the common decoder is always returned.
        /// </summary>
        public static FMAOMCore.FMAOMDecoder CreateFMAOMDecoder(bool useHardwareAcceleration = false)
        {
            return new FMAOMCorePlatformCommon.FMAOMDecoder();
        }

        /// <summary>
        /// Base encoder that holds settings, a callback, native buffers and frame queues. Platform
        /// subclasses override Open, Encode and the dispose methods.
        /// </summary>
        public class FMAOMEncoder : IDisposable
        {
            // IDisposable control
            internal long _disposed = 0;
            internal bool disposed
            {
                get { return System.Threading.Interlocked.Read(ref _disposed) == 1; }
                // Stored as a long so reads and writes go through Interlocked across threads, with
                // 1 meaning true.
                set { System.Threading.Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }
            }

            ~FMAOMEncoder()
            {
                // The finalizer only calls the virtual Dispose, so all cleanup comes from the
                // subclass override.
                Dispose();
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

            public System.Action<byte[]> CallbackAction;
            public bool IncludeFMSuffix = true;
            public ushort Label = 1001;

            public bool Ready = false;

            public int Width = 0;
            public int Height = 0;
            public int Framerate = 0;
            public int Bitrate = 0;
            public FMYUVCore.FMChromaSubsampling ChromaSubsampling = FMYUVCore.FMChromaSubsampling.Subsampling420;

            private bool firstTimestamp = true;
            internal int firstFrameTimestampTickCount = 0;
            internal float _lastTimestamp = 0;

            public virtual bool Open(int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, FMYUVCore.FMChromaSubsampling inputChromaSubsampling, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount, Action<byte[]> inputCallback, ushort inputLabel)
            {
                return false;
            }

            public virtual void Encode(byte[] inputRawData, bool asyncMode)
            {

            }

            public void Callback(byte[] frame)
            {
                // After disposal the callback still fires, with null, so a waiting listener is not
                // left without a reply. CallbackAction must be set, or this throws.
                if (disposed)
                {
                    frame = null;
                    CallbackAction(null);
                    return;
                }

                //Callback
                CallbackAction(frame);
            }

            /// <summary>
            /// The first call sets the zero point and returns 0. Later calls return seconds since
            /// then, for example 1500 ticks elapsed gives 1.5.
            /// </summary>
            internal float getTimestamp()
            {
                if (firstTimestamp)
                {
                    firstTimestamp = false;
                    firstFrameTimestampTickCount = System.Environment.TickCount;
                    return 0;
                }
                else
                {
                    return FMCoreTools.EnvironmentTickCountDelta(System.Environment.TickCount, firstFrameTimestampTickCount) / 1000f;
                }
            }

            // log to unity
            internal nint logPtr = IntPtr.Zero;
            internal int logSize = 1024 * 8;
            /// <summary>
            /// Reads the native log buffer as UTF-8, then zeroes it so the next read holds only new
            /// text. The final WriteByte goes to offset logSize, one byte past the zeroed range, so
            /// logPtr needs at least logSize + 1 bytes.
            /// </summary>
            internal string GetLogString()
            {
                if (logPtr == IntPtr.Zero) { return null; }
                byte[] logbuffer = FMCoreTools.ConvertToByteArray(logPtr, logSize);
                var debugLog = System.Text.Encoding.UTF8.GetString(logbuffer);
                System.Runtime.InteropServices.Marshal.Copy(new byte[logSize], 0, logPtr, logSize);
                System.Runtime.InteropServices.Marshal.WriteByte(logPtr, logSize, 0);
                return debugLog;
            }

            //https://docs.unity3d.com/ScriptReference/Android.AndroidJavaObject.Call_1.html
            //Unity will queue AndroidJNI.DeleteLocalRef when crashing cause of previous called Java set() get();
            internal nint global_yuvPtr = IntPtr.Zero;
            internal nint global_framePtr = IntPtr.Zero;
            internal int global_yuvSize = 0;
            internal void GlobalPointerDispose()
            {
                // Frees both native buffers and resets the size. The log buffer is freed only once
                // the object is disposed.
                if (global_framePtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(global_framePtr); }
                if (global_yuvPtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr); }
                global_framePtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;
                if (disposed)
                {
                    if (logPtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(logPtr); }
                    logPtr = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Both native buffers are kept sized to the largest length requested so far. A larger
            /// request frees and reallocates them, and a smaller one reuses them.
            /// </summary>
            internal void GlobalPointerAllocation(int length)
            {
                if (global_yuvSize < length)
                {
                    GlobalPointerDispose();
                    global_yuvSize = length;
                }

                if (global_yuvPtr == IntPtr.Zero) { global_yuvPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize); }
                if (global_framePtr == IntPtr.Zero) { global_framePtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize); }
            }

            internal long _Encoding = 0;
            /// <summary>
            /// Set through Interlocked for the same cross-thread reason as disposed.
            /// </summary>
            internal bool Encoding
            {
                get { return System.Threading.Interlocked.Read(ref _Encoding) == 1; }
                set { System.Threading.Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); }
            }

            internal ConcurrentQueue<FMFrameData> AppendQueueInputYUV = new ConcurrentQueue<FMFrameData>();
            internal ConcurrentQueue<byte[]> AppendQueueOutputFrame = new ConcurrentQueue<byte[]>();

            internal void EnqueueYUV(byte[] inputYUV)
            {
                var frameData = new FMFrameData();
                frameData.YUVData = inputYUV;
                frameData.Timestamp = getTimestamp();
                AppendQueueInputYUV.Enqueue(frameData);
            }

            internal int GetYUVCount()
            {
                return AppendQueueInputYUV.Count;
            }

            // This function clear all YUV queued frames and return the most recent available
            internal FMFrameData GetTheLatestYUV()
            {
                int i = AppendQueueInputYUV.Count;

                while (i > 0)
                {
                    i--;
                    FMFrameData frameData;
                    if (AppendQueueInputYUV.TryDequeue(out frameData))
                    {
                        if (i > 0)
                        {
                            //Do Not Dispose FMFrameData cause pointer already freed
                            frameData = null;
                            continue;
                        }

                        return frameData;
                    }
                }

                return null;
            }
        }




        /// <summary>
        /// Base decoder matching the encoder, with platform subclasses overriding Open, Decode and
        /// the dispose methods.
        /// </summary>
        public class FMAOMDecoder : IDisposable
        {
            // IDisposable control
            internal long _disposed = 0;
            internal bool disposed
            {
                get { return System.Threading.Interlocked.Read(ref _disposed) == 1; }
                set { System.Threading.Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); }
            }

            ~FMAOMDecoder()
            {
                Dispose();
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

            public System.Action<FMFrameData> CallbackAction;
            public bool IncludeFMSuffix = true;
            public ushort Label = 1001;

            public bool Ready = false;

            public int Width = 0;
            public int Height = 0;

            public int OutputWidth = 0;
            public int OutputHeight = 0;
            public int OutputStride = 0;

            public virtual bool Open(int inputWidth, int inputHeight, int threadCount, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                return false;
            }

            public virtual void Decode(byte[] inputFrameData, bool asyncMode)
            {

            }

            public void Callback(FMFrameData frameData)
            {
                // After disposal the incoming frame is released, and an empty FMFrameData is sent
                // so the listener still gets a reply. A decode cut short by Dispose hands in null.
                if (disposed)
                {
                    frameData?.Dispose();
                    CallbackAction(new FMFrameData());
                    return;
                }

                //Callback
                CallbackAction(frameData);
            }

            internal nint logPtr = IntPtr.Zero;
            internal int logSize = 1024 * 8;
            /// <summary>
            /// Same read-then-clear behaviour as the encoder log, including the write at offset
            /// logSize.
            /// </summary>
            internal string GetLogString()
            {
                if (logPtr == IntPtr.Zero) { return null; }
                byte[] logbuffer = FMCoreTools.ConvertToByteArray(logPtr, logSize);
                var debugLog = System.Text.Encoding.UTF8.GetString(logbuffer);
                System.Runtime.InteropServices.Marshal.Copy(new byte[logSize], 0, logPtr, logSize);
                System.Runtime.InteropServices.Marshal.WriteByte(logPtr, logSize, 0);
                return debugLog;
            }

            //https://docs.unity3d.com/ScriptReference/Android.AndroidJavaObject.Call_1.html
            //Unity will queue AndroidJNI.DeleteLocalRef when crashing cause of previous called Java set() get();
            internal nint global_yuvPtr = IntPtr.Zero;
            internal nint global_framePtr = IntPtr.Zero;
            internal int global_yuvSize = 0;
            /// <summary>
            /// Same ownership rule as the encoder, with the log buffer freed only after disposal.
            /// </summary>
            internal void GlobalPointerDispose()
            {
                if (global_framePtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(global_framePtr); }
                if (global_yuvPtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(global_yuvPtr); }
                global_framePtr = IntPtr.Zero;
                global_yuvPtr = IntPtr.Zero;
                global_yuvSize = 0;
                if (disposed)
                {
                    if (logPtr != IntPtr.Zero) { FMCoreTools.FMMarshal.FreeHGlobal(logPtr); }
                    logPtr = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Grows the buffers only, and never shrinks them.
            /// </summary>
            internal void GlobalPointerAllocation(int length)
            {
                if (global_yuvSize < length)
                {
                    GlobalPointerDispose();
                    global_yuvSize = length;
                }

                if (global_yuvPtr == IntPtr.Zero) { global_yuvPtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize); }
                if (global_framePtr == IntPtr.Zero) { global_framePtr = FMCoreTools.FMMarshal.AllocHGlobal(global_yuvSize); }
            }

            internal long _Decoding = 0;
            internal bool Decoding
            {
                get { return System.Threading.Interlocked.Read(ref _Decoding) == 1; }
                set { System.Threading.Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value)); }
            }

            internal ConcurrentQueue<byte[]> AppendQueueInputFrameBuffer = new ConcurrentQueue<byte[]>();
            internal ConcurrentQueue<FMFrameData> AppendQueueOutputFrame = new ConcurrentQueue<FMFrameData>();

            internal int GetFrameCount()
            {
                return AppendQueueInputFrameBuffer.Count;
            }
        }
    }
}
