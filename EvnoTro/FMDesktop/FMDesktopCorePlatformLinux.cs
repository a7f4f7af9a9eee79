/*
 * Binds the X11 capture functions of libfmmedia and runs them through a desktop reader with the
 * same Open, Capture and Dispose flow as the macOS reader, but without native textures or a scale
 * factor. Open creates a reader for one display with a cursor flag, attaches a log buffer, opens
 * it, and caches the origin, size and DPI. Each capture copies pixels into a shared unmanaged
 * buffer sized from the cached Width and Height. It fills the frame only when enough bytes arrive,
 * reads the cursor position and hands the frame to Callback. Dispose and CaptureFrameTask lock the
 * same instance, so a running capture finishes before the reader is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

using static EvnoTro.FMCoreTools;

namespace EvnoTro.FMDesktop
{
    public class FMDesktopCorePlatformLinux
    {
        /// <summary>
        /// Every declaration below must match the exported C functions of this library in name and
        /// argument types.
        /// </summary>
        private const string libName = "libfmmedia";

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmdesktopx11_reader_getDisplayCount();

        /// <summary>
        /// Clamps the native display count into 1..8. A report of 0 yields 1, and a report of 9
        /// yields 8.
        /// </summary>
        public static int GetMonitorCount()
        {
            int displayCount = fmdesktopx11_reader_getDisplayCount();
            return Mathf.Clamp(displayCount, 1, 8);
        }


        // FMDESKTOP X11

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_setLogBuffer(IntPtr reader, IntPtr logPtr, int logSize);

        /// <summary>
        /// Takes only the display index and the cursor flag as 1 or 0. Open treats a zero handle as
        /// failure.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fmdesktopx11_reader_create(int displayIndex, int showCursor);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_open(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void fmdesktopx11_reader_close(IntPtr reader);

        /// <summary>
        /// The returned count becomes the frame's byte length in CaptureFrameTask.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UIntPtr fmdesktopx11_reader_getFrame(IntPtr reader, IntPtr frameBuffer, int frameBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameOriginX(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameOriginY(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameWidth(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameHeight(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameColorFormat(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getFrameStride(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UIntPtr fmdesktopx11_reader_getCursor(IntPtr reader, IntPtr cursorBuffer, int cursorBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getCursorWidth(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getCursorHeight(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getCursorPositionX(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getCursorPositionY(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getMonitorDPIX(IntPtr reader);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmdesktopx11_reader_getMonitorDPIY(IntPtr reader);

        //  FMDESKTOP READER
        public class FMDesktopReader : FMDesktopCore.FMDesktopReader
        {
            /// <summary>
            /// Created by each Open and cancelled by Dispose. Its token is checked at the start of
            /// every capture.
            /// </summary>
            private System.Threading.CancellationTokenSource cancellationTokenSource_global = null;

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new System.Threading.CancellationTokenSource();
            }

            /// <summary>
            /// Leaves a null or already cancelled source untouched.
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
            /// Native X11 reader handle. It is zero before Open and after Dispose.
            /// </summary>
            IntPtr reader = IntPtr.Zero;

            /// <summary>
            /// Synchronized with CaptureFrameTask, so a running capture ends before the native
            /// reader and its frame buffer are released.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public override void Dispose()
            {
                // Repeated Dispose or Close calls return here until Open clears the flag.
                if (disposed) return;
                disposed = true;
                Ready = false;

                try
                {

                    // Cancelling before closing means a capture that gets the lock afterwards
                    // throws at its token check instead of using the closed handle.
                    StopAllAsync();

                    if (reader != IntPtr.Zero)
                    {
                        fmdesktopx11_reader_close(reader);
                        reader = IntPtr.Zero;
                    }


                    // GlobalPointerDispose runs only after the native reader that wrote into
                    // global_framePtr has been closed.
                    this.AppendQueueOutputFrame.Clear();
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

            /// <summary>
            /// Close ends the reader through Dispose.
            /// </summary>
            public override void Close()
            {
                this.Dispose();
            }

            public override bool Open(int inputDisplayIndex, bool inputShowCursor, bool inputSupportHiDPI, bool inputSupportNativeTexture, Action<FMMedia.FMFrameData> inputCallback)
            {
                CallbackAction = inputCallback;

                this.DisplayIndex = inputDisplayIndex;
                this.ShowCursor = inputShowCursor;
                this.SupportHiDPI = inputSupportHiDPI;
                // SupportHiDPI and SupportNativeTexture are stored but not passed to the X11
                // reader, whose create call takes only the display index and the cursor flag.
                this.SupportNativeTexture = inputSupportNativeTexture;

                // A new token source and a cleared disposed flag allow reopening after Dispose.
                InitAsyncTokenSource();
                disposed = false;

                bool ret = false;

                // An index at or beyond the display count falls back to 0. For example, index 2
                // with two displays becomes 0.
                if (DisplayIndex >= fmdesktopx11_reader_getDisplayCount())
                {
                    Debug.Log(DisplayIndex.ToString() + "fallback to default: " + 0.ToString());
                    DisplayIndex = 0;
                }

                // A second Open releases the reader of the first.
                if (reader != IntPtr.Zero) fmdesktopx11_reader_close(reader);
                reader = fmdesktopx11_reader_create(DisplayIndex, ShowCursor ? 1 : 0);



                // Allocated on the first Open only and reused by later ones.
                if (logPtr == IntPtr.Zero) logPtr = FMMarshal.AllocHGlobal(logSize);

                // Attached before opening, so the log text printed right after the open call sits
                // beside openResult.
                fmdesktopx11_reader_setLogBuffer(reader, logPtr, logSize);


                int openResult = fmdesktopx11_reader_open(reader);

                Debug.Log("LOG: " + openResult + " | " + GetLogString());


                // Ready becomes true only with a non-zero handle and an open result of 0.
                if (reader != IntPtr.Zero && openResult == 0)
                {
                    ret = true;
                }

                if(ret)
                {
                    // Origin, size and DPI are cached only on success. Width and Height stay fixed
                    // for every later capture of this session.
                    Origin.x = fmdesktopx11_reader_getFrameOriginX(reader);
                    Origin.y = fmdesktopx11_reader_getFrameOriginY(reader);
                    Width = fmdesktopx11_reader_getFrameWidth(reader);
                    Height = fmdesktopx11_reader_getFrameHeight(reader);

                    DPI.x = fmdesktopx11_reader_getMonitorDPIX(reader);
                    DPI.y = fmdesktopx11_reader_getMonitorDPIY(reader);
                }


                Debug.Log("FMDESKTOP(Linux): " + openResult);

                Ready = ret;

                return ret;
            }

            public override void Capture(bool asyncMode)
            {

                CaptureFrame(asyncMode);
            }

            // FRAME

            public void CaptureFrame(bool asyncMode)
            {
                // Captures need a successful Open. The Encoding flag skips a call while an earlier
                // capture is still marked running.
                if (!Ready) return;

                if (Encoding == false)
                {
                    Encoding = true;

                    // The async path returns at once. The sync path delivers the frame through
                    // Callback before returning.
                    if (asyncMode) System.Threading.Tasks.Task.Run(() => { CaptureFrameTask(); });
                    else CaptureFrameTask();
                }
            }

            /// <summary>
            /// Locks the instance for the entire capture and callback, which makes Dispose wait for
            /// a running capture.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void CaptureFrameTask()
            {

                // Sent to Callback whether or not data was read. It stays as constructed on
                // cancellation, on an exception or on a short read.
                FMMedia.FMFrameData framedata = new FMMedia.FMFrameData();

                try
                {
                    // A capture that starts after Dispose delivers an empty frame.
                    cancellationTokenSource_global.Token.ThrowIfCancellationRequested();

                    {
                        {
                            // Four bytes per pixel, so an 800 by 600 display requests 1,920,000
                            // bytes.
                            int expected_len = Width * Height * 4;

                            GlobalPointerAllocation(expected_len);

                        }

                        // The native call gets the same size that was requested for the buffer.
                        // Its UIntPtr result is narrowed to int through ulong.
                        int framePtrLength = (int)(ulong)fmdesktopx11_reader_getFrame(reader, global_framePtr, Width * Height * 4);

                        // length check
                        if (framePtrLength > 16)
                        {

                            // Frame fields are filled only when more than 16 bytes arrive. Width
                            // and Height are the values cached at Open.
                            framedata.Width = Width;
                            framedata.Height = Height;
                            framedata.Stride = fmdesktopx11_reader_getFrameStride(reader);

                            int colorFormat = fmdesktopx11_reader_getFrameColorFormat(reader);

                            // FramePtr points into the reader's shared buffer, which the next
                            // capture overwrites.
                            framedata.FramePtr = global_framePtr;
                            framedata.FramePtrLength = framePtrLength;

                            framedata.ProtectFramePtr = true;


                        }


                    }

                    // cursor

                    CursorPosition.x = fmdesktopx11_reader_getCursorPositionX(reader);
                    // The cursor is read after the frame, even when the frame carries no data.
                    CursorPosition.y = fmdesktopx11_reader_getCursorPositionY(reader);

                }
                catch { }

                // The empty catch above means Encoding is cleared after every capture, whether it
                // succeeded, was cancelled or threw.
                this.Encoding = false;
                // Delivered while the instance lock is held, so Dispose cannot release the buffer
                // while Callback is still running.
                Callback(framedata);
            }


        }
    }
}
