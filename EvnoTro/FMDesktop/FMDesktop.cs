using EvnoTro.FMMedia;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using FMMarshal = EvnoTro.FMCoreTools.FMMarshal;
using Debug = UnityEngine.Debug;

namespace EvnoTro.FMDesktop
{
    [Serializable]
    public class FMDesktop
    {
        [SerializeField]
        private int displayIndex = -1;
        [SerializeField]
        private bool showCursor;
        [SerializeField]
        private bool supportHiDPI;
        [SerializeField]
        private bool supportNativeTexture;

        [SerializeField]
        private Vector2 frameOrigin;
        [SerializeField]
        private float frameScaleFactor;
        [SerializeField]
        private int frameWidth;
        [SerializeField]
        private int frameHeight;

        FMDesktopCore.FMDesktopReader reader;
        private ConcurrentQueue<FMFrameData> AppendQueueDesktopFrame = new ConcurrentQueue<FMFrameData>();

        bool initialised, initialising;
        public bool UpdateNextFrame;
        internal long _NeedUpdate;

        [SerializeField]
        Texture2D[] textureFrameArray = new Texture2D[2];
        int textureFrameID_current = 0;
        int textureFrameID_last = 0;
        int textureFrameID_ready = -1;

        public FMDesktop(int inputDisplayIndex, bool inputShowCursor, bool inputSupportHiDPI)
        {
            displayIndex = inputDisplayIndex;
            showCursor = inputShowCursor;
            supportHiDPI = inputSupportHiDPI;
        }

        /// <summary>
        /// Changing a capture option closes the reader, and the next RequestUpdate reopens it with
        /// the new setting. Setting the same value keeps the current session.
        /// </summary>
        public void ShowCursor(bool inputValue)
        {
            if (showCursor != inputValue) Close();
            showCursor = inputValue;
        }
        public void SupportHiDPI(bool inputValue)
        {
            if (supportHiDPI != inputValue) Close();
            supportHiDPI = inputValue;
        }
        public void SupportNativeTexture(bool inputValue)
        {
            if (supportNativeTexture != inputValue) Close();
            supportNativeTexture = inputValue;
        }
        public int GetFrameWidth() { return frameWidth; }
        public int GetFrameHeight() { return frameHeight; }
        public Vector2 GetFrameOrigin() { return frameOrigin; }
        public float GetFrameScaleFactor() { return frameScaleFactor; }

        private async void InitAsync()
        {
            if (initialised || initialising) return;
            initialising = true;
            if (reader == null) reader = FMDesktopCore.CreateFMDesktopReader();
            if (reader != null) reader.Open(displayIndex, showCursor, supportHiDPI, supportNativeTexture, callback_completed);
            // Ready is read outside the null check above, so reader must be non-null at this
            // point.
            if (reader.Ready)
            {
                // Waiting one tick lets the reader settle before its origin and scale are copied.
                await FMCoreTools.AsyncTask.Delay(1);
                await FMCoreTools.AsyncTask.Yield();
                // Close, or a change of capture option, may have dropped the reader meanwhile.
                if (reader == null) { initialising = false; return; }
                frameOrigin = reader.Origin;
                frameScaleFactor = reader.FrameScaleFactor;
                reader.Capture(true);
                initialised = true;
            }
            initialising = false;
            // A failed open closes and discards the reader, so the next RequestUpdate creates a
            // fresh one.
            if (!initialised)
            {
                reader.Close();
                reader = null;
            }
        }

        public void Close()
        {
            if (reader != null) reader.Close();
            reader = null;
            DestroyTextureFrames();
            // Queued frames are disposed one by one, so their native memory is released before the
            // queue is dropped.
            while (AppendQueueDesktopFrame.Count > 0) { if (AppendQueueDesktopFrame.TryDequeue(out FMFrameData queuedFrame)) { queuedFrame.Dispose(); } }
            AppendQueueDesktopFrame.Clear();
            frameWidth = 0;
            frameHeight = 0;
            NeedUpdate = false;

            initialised = false;
        }

        public void RequestUpdate(bool async)
        {
            // The first call only starts initialisation. Capturing begins once InitAsync succeeds.
            if (!initialised) { InitAsync(); }
            else if (reader != null && reader.Ready) reader.Capture(async);
            UpdateNextFrame = false;
        }

        /// <summary>
        /// All frames queued at the time of the call are drained. Every frame except the newest is
        /// disposed, and null is returned when the queue is empty.
        /// </summary>
        FMFrameData GetTheLatestFrame()
        {
            var count = AppendQueueDesktopFrame.Count;
            if (count > 0)
            {
                FMFrameData newestFrame = new FMFrameData();
                while (count > 0)
                {
                    count--;
                    if (AppendQueueDesktopFrame.TryDequeue(out newestFrame))
                    {
                        if (count != 0) newestFrame.Dispose();
                    }
                }
                return newestFrame;
            }
            return null;
        }

        /// <summary>
        /// Access goes through Interlocked because capture callbacks set this flag from other
        /// threads while the update side clears it.
        /// </summary>
        internal bool NeedUpdate { get { return Interlocked.Read(ref _NeedUpdate) == 1; } set { Interlocked.Exchange(ref _NeedUpdate, Convert.ToInt64(value)); } }


        private void callback_completed(FMFrameData inputFrame)
        {
            // Frames that arrive after Close or before initialisation finishes are disposed right
            // away. A disposed reader hands in null.
            if (inputFrame == null || !initialised) { inputFrame?.Dispose(); return; }
            // Frames of 16 pixels or fewer on a side, or frames without data, are disposed.
            if (inputFrame.FramePtr != IntPtr.Zero && inputFrame.Width > 16 && inputFrame.Height > 16)
            {
                AppendQueueDesktopFrame.Enqueue(inputFrame);
                NeedUpdate = true;
            }
            else inputFrame.Dispose();
            // Only the newest frame is kept. Older ones are disposed so that capture bursts do not
            // pile up native memory.
            while (AppendQueueDesktopFrame.Count > 1) { if (AppendQueueDesktopFrame.TryDequeue(out FMFrameData queuedFrame)) { queuedFrame.Dispose(); } }
        }

        /// <summary>
        /// This cycles through the two texture slots: the current slot is written while the
        /// previous one stays readable. With two slots, current alternates 0, 1, 0 and last holds
        /// the other index.
        /// </summary>
        void updateTextureFrameID()
        {
            textureFrameID_last = textureFrameID_current;
            textureFrameID_current++;
            if (textureFrameID_current >= textureFrameArray.Length) { textureFrameID_current = 0; }
        }
        public Texture2D GetTextureFrame() { return textureFrameArray[textureFrameID_current]; }
        /// <summary>
        /// This slot is -1 until the first successful update and again after a failure, and
        /// indexing with -1 throws.
        /// </summary>
        public Texture2D GetTextureFrameReady() { return textureFrameArray[textureFrameID_ready]; }
        public Texture2D GetTextureFrameBuffered() { return textureFrameArray[textureFrameID_last]; }

        public Task<bool> UpdateFrameTask()
        {
            bool result = false;
            if (NeedUpdate)
            {
                try
                {
                    updateTextureFrameID();
                    var rawFrame = GetTheLatestFrame();
                    if (rawFrame != null && rawFrame.Width > 16 && rawFrame.Height > 16)
                    {
                        frameWidth = rawFrame.Width;
                        frameHeight = rawFrame.Height;
                        // A positive length means CPU pixel data that is copied into a BGRA32
                        // texture. Zero means FramePtr is a native texture handle that gets
                        // wrapped directly.
                        if (rawFrame.FramePtrLength > 0)
                        {
                            FMDesktopCore.CheckTextureResolution(ref textureFrameArray[textureFrameID_current], rawFrame.Width, rawFrame.Height);
                            FMCoreTools.LoadRawTextureData(rawFrame.FramePtr, rawFrame.FramePtrLength, ref textureFrameArray[textureFrameID_current], false);
                            rawFrame.Dispose();
                        }
                        else
                        {
                            // An external texture is recreated only when the size changes.
                            // Otherwise the existing wrapper is pointed at the new handle.
                            if (textureFrameArray[textureFrameID_current] == null || textureFrameArray[textureFrameID_current].width != rawFrame.Width || textureFrameArray[textureFrameID_current].height != rawFrame.Height)
                            {
                                if (textureFrameArray[textureFrameID_current] != null) UnityEngine.Object.DestroyImmediate(textureFrameArray[textureFrameID_current]);
                                textureFrameArray[textureFrameID_current] = Texture2D.CreateExternalTexture(rawFrame.Width, rawFrame.Height, TextureFormat.BGRA32, false, false, rawFrame.FramePtr);
                            }
                            else
                            {
                                textureFrameArray[textureFrameID_current].UpdateExternalTexture(rawFrame.FramePtr);
                            }
                            rawFrame.Dispose();
                        }
                    }
                    // The flag is cleared and the slot is marked ready even when no usable frame
                    // was dequeued.
                    NeedUpdate = false;
                    textureFrameID_ready = textureFrameID_current;
                    result = true;
                }
                catch
                {
                    // After a failure, the ready slot is dropped if it is the one being written,
                    // and the partial texture in that slot is destroyed.
                    if (textureFrameID_ready == textureFrameID_current) textureFrameID_ready = -1;
                    if (textureFrameArray[textureFrameID_current] != null)
                    {
                        UnityEngine.Object.DestroyImmediate(textureFrameArray[textureFrameID_current]);
                        textureFrameArray[textureFrameID_current] = null;
                    }
                }
            }
            // The work runs synchronously, and the task is already completed when it is returned.
            return Task.FromResult<bool>(result);
        }

        public void DestroyTextureFrames()
        {
            for (var i = 0; i < textureFrameArray.Length; i++)
            {
                if (textureFrameArray[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(textureFrameArray[i]);
                    textureFrameArray[i] = null;
                }
            }
            GC.Collect();
        }
    }




    public static class FMDesktopCore
    {
        #region base API

        public static void CheckTextureResolution(ref Texture2D inputTexture, int inputWidth, int inputHeight)
        {
            // The texture is recreated only on a size change. It uses linear color with no
            // mipmaps, and point, clamped sampling keeps pixels unfiltered.
            if (inputTexture == null || inputTexture.width != inputWidth || inputTexture.height != inputHeight)
            {
                if (inputTexture != null)
                {
                    UnityEngine.Object.DestroyImmediate(inputTexture);
                    GC.Collect();
                }
                inputTexture = new Texture2D(inputWidth, inputHeight, TextureFormat.BGRA32, false, true);
                inputTexture.filterMode = FilterMode.Point;
                inputTexture.wrapMode = TextureWrapMode.Clamp;
                inputTexture.Apply(false, false);
            }
        }

        public static int GetMonitorCount()
        {
#if UNITY_STANDALONE_OSX
            return FMDesktopCorePlatformApple.GetMonitorCount();
#else
            return FMDesktopCorePlatformLinux.GetMonitorCount();
#endif
        }

        public static FMDesktopReader CreateFMDesktopReader()
        {
            Debug.Log("Create??");
#if UNITY_STANDALONE_OSX
            return new FMDesktopCorePlatformApple.FMDesktopReader();
#else
            return new FMDesktopCorePlatformLinux.FMDesktopReader();
#endif
        }

        public class FMDesktopReader : IDisposable
        {
            internal long _disposed = 0;
            internal bool disposed { get { return Interlocked.Read(ref _disposed) == 1; } set { Interlocked.Exchange(ref _disposed, Convert.ToInt64(value)); } }
            public Action<FMFrameData> CallbackAction;

            public ushort Label = 1001;
            public bool ShowCursor = true;
            public bool Ready = false;

            public int DisplayIndex;
            public bool SupportHiDPI = false;
            public bool SupportNativeTexture = false;

            public int Width;
            public int Height;
            public int Stride = 4;

            public float FrameScaleFactor = 1.0f;
            public Vector2 Origin = Vector2.zero;
            public Vector2 DPI = Vector2.zero;
            public Vector2 CursorPosition = Vector2.zero;

            internal IntPtr logPtr = IntPtr.Zero;
            internal int logSize = 1024 * 8;

            internal IntPtr global_cursorPtr = IntPtr.Zero;
            internal IntPtr global_framePtr = IntPtr.Zero;
            internal int global_frameSize = 0;
            internal long _Encoding = 0;
            internal bool Encoding { get { return Interlocked.Read(ref _Encoding) == 1; } set { Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); } }

            internal ConcurrentQueue<byte[]> AppendQueueOutputFrame = new ConcurrentQueue<byte[]>();

            #region base Virtual API

            /// <summary>
            /// The finalizer calls the virtual Dispose, so subclasses release native handles even
            /// if Close is never called.
            /// </summary>
            ~FMDesktopReader()
            {
                Dispose();
            }

            public virtual void Dispose() { }
            public virtual void Release() { }
            public virtual void Close() { Dispose(); }

            public virtual bool Open(int inputDisplayIndex, bool inputShowCursor, bool inputSupportHiDPI, bool inputSupportNativeTexture, Action<FMFrameData> inputCallback) { return false; }
            public virtual void Capture(bool asyncMode) { }
            #endregion base Virtual API

            public void Callback(FMFrameData frame)
            {
                // After disposal the callback still fires, but with null, so that listeners
                // waiting on a frame are released.
                if (disposed) { frame = null; CallbackAction.Invoke(null); return; }
                CallbackAction.Invoke(frame);
            }

            internal string GetLogString()
            {
                if (logPtr == IntPtr.Zero) return null;
                byte[] _log = FMCoreTools.ConvertToByteArray(logPtr, logSize);
                string logString = System.Text.Encoding.UTF8.GetString(_log);
                // The log buffer is zeroed after each read so that the next read shows only new
                // messages.
                Marshal.Copy(new byte[logSize], 0, logPtr, logSize);
                Marshal.WriteByte(logPtr, logSize, 0);
                return logString;
            }

            internal void GlobalPointerDispose()
            {
                if (global_framePtr != IntPtr.Zero) FMMarshal.FreeHGlobal(global_framePtr);
                if (global_cursorPtr != IntPtr.Zero) FMMarshal.FreeHGlobal(global_cursorPtr);
                global_framePtr = IntPtr.Zero;
                global_cursorPtr = IntPtr.Zero;
                global_frameSize = 0;
                // The log buffer survives a buffer resize and is freed only once the reader is
                // disposed.
                if (disposed)
                {
                    if (logPtr != IntPtr.Zero) FMMarshal.FreeHGlobal(logPtr);
                    logPtr = IntPtr.Zero;
                }
            }

            internal void GlobalPointerAllocation(int length)
            {
                // Buffers only grow. A larger request frees both and reallocates them at the new
                // size, while a smaller request reuses the existing ones.
                if (global_frameSize < length) { GlobalPointerDispose(); global_frameSize = length; }
                // The cursor and frame buffers always share the same size, global_frameSize.
                if (global_cursorPtr == IntPtr.Zero) global_cursorPtr = FMMarshal.AllocHGlobal(global_frameSize);
                if (global_framePtr == IntPtr.Zero) global_framePtr = FMMarshal.AllocHGlobal(global_frameSize);
            }
        }
        #endregion base API
    }
}
