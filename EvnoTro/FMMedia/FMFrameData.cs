using System;
using Unity.Collections;
using static EvnoTro.FMYUVCore;
using UnityEngine;

namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Represents a single video frame with decoded data and metadata
    /// Implements IDisposable for proper native memory cleanup
    /// </summary>
    public class FMFrameData : IDisposable
    {
        /// <summary>
        /// Type of media this frame belongs to
        /// </summary>
        public FMMediaType MediaType { get; set; }
        /// <summary>
        /// Raw decoded frame data
        /// </summary>
        public byte[] FrameData { get; set; }
        /// <summary>
        /// Timestamp of the frame
        /// </summary>
        public float Timestamp { get; set; }
        /// <summary>
        /// Position of this frame
        /// </summary>
        public Vector2 Position { get; set; }
        /// <summary>
        /// Original frame data pointer
        /// </summary>
        public IntPtr FramePtr { get; set; }
        /// <summary>
        /// Length of the frame data
        /// </summary>
        public int FramePtrLength { get; set; }
        /// <summary>
        /// Whether to protect the original frame data pointer from being freed
        /// </summary>
        public bool ProtectFramePtr { get; set; } = false;
        /// <summary>
        /// Pointer to the decoded YUV data
        /// </summary>
        public IntPtr YUVPtr { get; set; }
        /// <summary>
        /// Length of the YUV data
        /// </summary>
        public int YUVPtrLength { get; set; }
        /// <summary>
        /// Whether to protect the YUV data pointer from being freed
        /// </summary>
        public bool ProtectYUVPtr { get; set; } = false;
        /// <summary>
        /// NativeArray view over YUV pixel data
        /// </summary>
        public NativeArray<byte> YUVNativeArray { get; set; }
        /// <summary>
        /// Planar YUV layout
        /// </summary>
        public FMYUVLayout YUVLayout { get; set; }
        /// <summary>
        /// Chroma subsampling format
        /// </summary>
        public FMChromaSubsampling ChromaSubsampling { get; set; }
        /// <summary>
        /// YUV data
        /// </summary>
        public byte[] YUVData { get; set; }
        /// <summary>
        /// Y plane data (for YUV formats)
        /// </summary>
        public byte[] YPlane { get; set; }
        /// <summary>
        /// U plane data (for YUV formats)
        /// </summary>
        public byte[] UPlane { get; set; }
        /// <summary>
        /// V plane data (for YUV formats)
        /// </summary>
        public byte[] VPlane { get; set; }
        /// <summary>
        /// RGB24 data
        /// </summary>
        public byte[] RGB24Data { get; set; }
        /// <summary>
        /// Whether the frame is vertically flipped
        /// </summary>
        public bool VerticalFlip { get; set; }
        /// <summary>
        /// Frame width in pixels
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// Frame height in pixels
        /// </summary>
        public int Height { get; set; }
        /// <summary>
        /// Stride in bytes (width + padding)
        /// </summary>
        public int Stride { get; set; }
        /// <summary>
        /// Chroma subsampling value
        /// </summary>
        public int Subsample { get; set; }
        /// <summary>
        /// Color space information
        /// </summary>
        public int Colorspace { get; set; }
        /// <summary>
        /// Compression quality
        /// </summary>
        public int Quality { get; set; }
        /// <summary>
        /// Compression mode used for this frame
        /// </summary>
        public FMMediaCompressionMode CompressionMode { get; set; }

        #region IDisposable Implementation

        private bool _disposed = false;
        private readonly object _disposeLock = new object();

        /// <summary>
        /// Releases all resources used by this FMFrameData instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer would have nothing left to release, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose method following the dispose pattern
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Fast path without taking the lock, so a repeated Dispose is a cheap no-op.
            if (_disposed)
                return;

            // The lock makes only one thread run the frees below, so an unprotected pointer is
            // never passed to FreeHGlobal twice.
            lock (_disposeLock)
            {
                // Checked again under the lock because two threads can both pass the unlocked
                // check above.
                if (_disposed)
                    return;

                // Managed fields are cleared only on an explicit Dispose. The finalizer path
                // passes false and releases native memory only.
                if (disposing)
                {
                    // Dispose managed resources
                    YUVData = null;
                    YPlane = null;
                    UPlane = null;
                    VPlane = null;
                    RGB24Data = null;
                    YUVPtrLength = 0;
                    Width = 0;
                    Height = 0;
                }

                // Dispose native arrays
                if (YUVNativeArray.IsCreated)
                {
                    // A default NativeArray reports IsCreated as false, so a frame that never got
                    // one skips this step.
                    YUVNativeArray.Dispose();
                }

                // An unprotected YUVPtr must have come from Marshal.AllocHGlobal, since
                // FreeHGlobal is the only release used. A protected pointer is left as is, not
                // even zeroed, so its owner still sees it.
                if (YUVPtr != IntPtr.Zero && !ProtectYUVPtr)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(YUVPtr);
                    // Zeroed after freeing, so a later read sees no pointer rather than freed
                    // memory.
                    YUVPtr = IntPtr.Zero;
                }

                // Free frame data pointer unless protected (a protected pointer is a shared resource)
                if (FramePtr != IntPtr.Zero && !ProtectFramePtr)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(FramePtr);
                    FramePtr = IntPtr.Zero;
                }
                
                // Set only after every release above, so a second caller returns only once cleanup
                // is complete.
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizer to ensure cleanup if Dispose is not called
        /// </summary>
        ~FMFrameData()
        {
            // Runs only when Dispose was never called.
            Dispose(false);
        }

        #endregion
    }
}
