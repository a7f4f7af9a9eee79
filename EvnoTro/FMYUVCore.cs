/*
 * Converts textures to and from raw YUV (or plain RGB) byte data on the GPU through Unity shader
 * materials. The encoder composes its input, with the crop, desktop frame, cursor and webcam
 * settings pushed in by its setters, into an RGB render texture. It then converts that into one
 * slot of an eight-entry ring of render textures and reads the slot back to bytes, either
 * synchronously or through AsyncGPUReadback. Pending readbacks are counted so that a
 * callback-style Encode is refused while eight are outstanding. The decoder loads raw YUV bytes
 * into a CPU texture and blits them through a YUV-to-RGB material into a render texture, which it
 * passes to a callback. Both enumerations reach the shaders as numbers and also choose texture
 * formats.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using EvnoTro.FMMedia;

namespace EvnoTro
{
    public static class FMYUVCore
    {
        // Chroma subsampling describes how color (chroma) data is shared among pixels
        // within a video frame. This lets encoders store less color data than luma
        // data without visibly hurting the picture, by taking advantage of human vision’s
        // greater sensitivity to brightness than to color. 
        public enum FMChromaSubsampling
        {
            /// <summary>
            /// These numeric values are sent as floats to the shaders' _ChromaSubsampling, and
            /// UpdateRTYUV picks 16-bit textures for any member whose name contains "16", so
            /// renaming or renumbering members changes both shader and texture-format behaviour.
            /// </summary>
            Subsampling444 = 0,  // 4:4:4 full color. Best quality, no downsampling. Heaviest.
            Subsampling420 = 2,  // 4:2:0 one-fourth color. Common in web, streaming, consumer formats
            Gray = 3,            // Grayscale. No Color.
            Subsampling44416 = 10,
            // YUV in 16 bits per component
            Subsampling42016 = 12,
            // YUV in 16 bits per component (biplanar)
            Gray16 = 13,         // Grayscale in 16 bits
        }

        // YUV layout is about how Y, U, V data is arranged in memory or a file.
        public enum FMYUVLayout
        {
            /// <summary>
            /// The value reaches the shaders as _YUVLayout; None means the encoder copies RGB
            /// without conversion into an sRGB target, and the decoder loads RGBA32 instead of
            /// RGB24.
            /// </summary>
            None = 0,           // None
            Planar = 1,         // All Y first, then all U, then all V
            SemiPlanar = 2,     // Y plane separate, U and V interleaved
            Packed = 3,         // Data is interleaved per pixel (e.g. Y0 U0 V0 Y1 U1 V1...)
            NV12 = 4,           // Y plane separate, then U and V interleaved (U0 V0 U1 V1...)
            NV21 = 5,           // Y plane separate, then V and U interleaved (V0 U0 V1 U1...)
        }


        // To And From YUV
        public class FMYUVEncoder : IDisposable
        {
            /// <summary>
            /// Holds the crop, flip, capture-mode, desktop, cursor and webcam values set by the
            /// public setters; each setter changes only its own values, so everything else persists
            /// from earlier calls into every later Encode.
            /// </summary>
            private Material MatRGBComposition;
            /// <summary>
            /// Converts the composed RGB image into the layout and subsampling last sent by
            /// UpdateRTYUV.
            /// </summary>
            private Material MatRGB2YUV;
            /// <summary>
            /// Intermediate composed RGB image at the output size, always ARGB32, sitting between
            /// the composition pass and the YUV pass.
            /// </summary>
            private RenderTexture rt_rgb;
            /// <summary>
            /// Both the size of the render texture ring and the number of pending readbacks at
            /// which EncodingTexture reports busy.
            /// </summary>
            private static int rtArrayLength = 8;

            /// <summary>
            /// Ring of output targets, so that each outstanding async readback reads its own slot
            /// while later frames render into other slots.
            /// </summary>
            private RenderTexture[] rtArray = new RenderTexture[rtArrayLength];
            /// <summary>
            /// Slot rendered last; it starts at 0 and is advanced before each render, so the first
            /// frame lands in slot 1.
            /// </summary>
            private int rt_index;

            /// <summary>
            /// Counts frames whose readback has been requested but whose callback has not run yet. It
            /// is read and written through Interlocked because the async readback callbacks also
            /// change it.
            /// </summary>
            private long _EncodingCount;

            /// <summary>
            /// Output buffer handed to every callback and returned by the synchronous Encode; each
            /// readback passes this same field by ref to FMCoreTools.NativeArrayCopyTo.
            /// </summary>
            private byte[] rawTextureData = new byte[0];

            /// <summary>
            /// CPU-side target of ReadPixels, used only by synchronous readbacks; its texel size
            /// matches the ring's precision.
            /// </summary>
            private Texture2D texture2D_yuv;
            /// <summary>
            /// The last textures bound to the composition material, compared by reference so a
            /// texture is bound again only when a different one is passed in.
            /// </summary>
            private Texture textureWebcam;
            private Texture textureDesktopFrame;
            private Texture textureDesktopCursor;

            /// <summary>
            /// Frame index supplied to the latest Encode; it is -1 until the first call.
            /// </summary>
            private int renderTextureIndex = -1;

            /// <summary>
            /// Temporary view over the read-back pixels, disposed right after its bytes are copied
            /// out.
            /// </summary>
            private NativeArray<byte> nativeArrayYUV;

            public FMYUVEncoder() { }
            ~FMYUVEncoder()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Unity objects may be destroyed on the main thread only, so the finalizer
            /// (disposing false) leaves them.
            /// </summary>
            private void Dispose(bool disposing)
            {
                // A NativeArray is not a Unity object, so it is released even on the finalizer
                // path, before the early return.
                if (nativeArrayYUV.IsCreated)
                {
                    nativeArrayYUV.Dispose();
                }
                if (!disposing) return;

                // Release frees the GPU memory and Destroy removes the object; nulling each slot
                // lets a later UpdateRTYUV build it again.
                for (int i = 0; i < rtArrayLength; i++)
                {
                    if (rtArray[i] != null)
                    {
                        rtArray[i].Release();
                        UnityEngine.Object.Destroy(rtArray[i]);
                        rtArray[i] = null;
                    }
                }
                if (rt_rgb != null) { rt_rgb.Release(); UnityEngine.Object.Destroy(rt_rgb); rt_rgb = null; }
                if (texture2D_yuv != null) { UnityEngine.Object.Destroy(texture2D_yuv); texture2D_yuv = null; }
                if (MatRGBComposition != null) { UnityEngine.Object.Destroy(MatRGBComposition); MatRGBComposition = null; }
                if (MatRGB2YUV != null) { UnityEngine.Object.Destroy(MatRGB2YUV); MatRGB2YUV = null; }
            }
            public void Close()
            {
                Dispose();
            }


            /// <summary>
            /// Materials are created lazily from the hidden shaders, and every setter and
            /// UpdateRTYUV calls this, so setters can be called in any order before the first
            /// Encode.
            /// </summary>
            private void CheckAndCreateMaterial()
            {
                if (MatRGBComposition == null)
                {
                    MatRGBComposition = new Material(Shader.Find("Hidden/FMConvertRGBComposition"));
                }
                if (MatRGB2YUV == null)
                {
                    MatRGB2YUV = new Material(Shader.Find("Hidden/FMConvertRGB2YUV"));
                }
            }

            /// <summary>
            /// Returns true once eight or more readbacks are pending; for example, with eight async
            /// requests outstanding it stays true until one callback brings the count down to
            /// seven.
            /// </summary>
            public bool EncodingTexture()
            {
                return EncodingCount >= rtArrayLength;
            }
            /// <summary>
            /// Access goes through Interlocked so that the 64-bit count is never read half-written
            /// while readback callbacks change it.
            /// </summary>
            private long EncodingCount
            {
                get { return System.Threading.Interlocked.Read(ref _EncodingCount); }
                set { System.Threading.Interlocked.Exchange(ref _EncodingCount, value); }
            }
            private void EncodingCountIncrease()
            {
                EncodingCount++;
            }

            private void EncodingCountDecrease()
            {
                EncodingCount--;
            }
            /// <summary>
            /// Steps the ring forward with wrap-around, for example 6 to 7, then 7 to 0.
            /// </summary>
            private void updateRenderTextureIndex()
            {
                rt_index++;
                if (rt_index >= rtArrayLength)
                {
                    rt_index = 0;
                }
            }

            /// <summary>
            /// The capture mode reaches the shader as a float, and limited-range YUV is switched on
            /// only for Desktop mode.
            /// </summary>
            public void SetFMMediaCaptureMode(FMMedia.FMMediaCaptureMode mode)
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_FMMediaCaptureMode", (float)mode);
                MatRGBComposition.SetFloat("_UseLimitedRangeYUV", mode == FMMedia.FMMediaCaptureMode.Desktop ? 1 : 0);
            }


            /// <summary>
            /// The crop values stay in the material and apply to every later Encode until this is
            /// called again.
            /// </summary>
            public void CropSize(bool flipX, bool flipY, float rangeX, float rangeY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_CropFlipX", flipX ? 1 : 0);
                MatRGBComposition.SetFloat("_CropFlipY", flipY ? 1 : 0);
                MatRGBComposition.SetFloat("_CropRangeX", rangeX);
                MatRGBComposition.SetFloat("_CropRangeY", rangeY);
                MatRGBComposition.SetFloat("_CropOffsetX", offsetX);
                MatRGBComposition.SetFloat("_CropOffsetY", offsetY);
            }
            /// <summary>
            /// Clears only the enable flag; the bound webcam texture and its settings remain, so
            /// AddMixedRealityBackground can turn it back on.
            /// </summary>
            public void DisableWebcam()
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_EnabledWebcam", 0);
            }

            /// <summary>
            /// Enables the webcam layer and resends its transform on every call. A null texture is
            /// recorded but not bound, so the material keeps sampling the last non-null webcam
            /// texture.
            /// </summary>
            public void AddMixedRealityBackground(Texture inputTexture, bool flipX, bool flipY, float scaleX, float scaleY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_EnabledWebcam", 1);
                MatRGBComposition.SetFloat("_WebFlipX", flipX ? 1f : 0f);
                MatRGBComposition.SetFloat("_WebFlipY", flipY ? 1f : 0f);
                MatRGBComposition.SetFloat("_WebScaleX", scaleX);
                MatRGBComposition.SetFloat("_WebScaleY", scaleY);
                MatRGBComposition.SetFloat("_WebOffsetX", offsetX);
                MatRGBComposition.SetFloat("_WebOffsetY", offsetY);

                if (textureWebcam != inputTexture)
                {
                    textureWebcam = inputTexture;
                    if (inputTexture != null)
                    {
                        MatRGBComposition.SetTexture("_WebcamTex", textureWebcam);
                    }
                }
            }

            /// <summary>
            /// Cursor size, position and scaling are sent only when showCursor is true; otherwise
            /// the previous cursor values stay in the material with _ShowCursor set to 0. The frame
            /// and cursor textures are bound only when they differ from the cached ones.
            /// </summary>
            public void AddFMDesktopFrame(Texture inputFrame, Texture inputCursor, bool showCursor, int frameWidth, int frameHeight, float fmmonitorScaling, float cursorWidth, float cursorHeight, float cursorPointX, float cursorPointY, float rangeX, float rangeY, float rotationAngle, float desktopGamma, bool flipX, bool flipY, float scaleX, float scaleY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_ShowCursor", showCursor ? 1 : 0);

                if (showCursor)
                {
                    MatRGBComposition.SetFloat("_FrameWidth", frameWidth);
                    MatRGBComposition.SetFloat("_FrameHeight", frameHeight);
                    MatRGBComposition.SetFloat("_CursorWidth", cursorWidth);
                    MatRGBComposition.SetFloat("_CursorHeight", cursorHeight);
                    MatRGBComposition.SetFloat("_MonitorScaling", fmmonitorScaling);
                    MatRGBComposition.SetFloat("_CursorPointX", cursorPointX);
                    MatRGBComposition.SetFloat("_CursorPointY", cursorPointY);

                    if (textureDesktopCursor != inputCursor)
                    {
                        textureDesktopCursor = inputCursor;
                        MatRGBComposition.SetTexture("_CursorTex", inputCursor);
                    }
                }

                MatRGBComposition.SetFloat("_FMDesktopFlipX", flipX ? 1 : 0);
                MatRGBComposition.SetFloat("_FMDesktopFlipY", flipY ? 1 : 0);
                MatRGBComposition.SetFloat("_FMDesktopScaleX", scaleX);
                MatRGBComposition.SetFloat("_FMDesktopScaleY", scaleY);
                MatRGBComposition.SetFloat("_FMDesktopOffsetX", offsetX);
                MatRGBComposition.SetFloat("_FMDesktopOffsetY", offsetY);

                MatRGBComposition.SetFloat("_FMDesktopRangeX", rangeX);
                MatRGBComposition.SetFloat("_FMDesktopRangeY", rangeY);

                MatRGBComposition.SetFloat("_RotationAngle", rotationAngle);
                MatRGBComposition.SetFloat("_FMDesktopGamma", desktopGamma);

                if (textureDesktopFrame != inputFrame)
                {
                    textureDesktopFrame = inputFrame;
                    MatRGBComposition.SetTexture("_MainTex", inputFrame);
                }
            }

            /// <summary>
            /// Overload without a cursor: it forces _ShowCursor to 0 and leaves any earlier cursor
            /// values and texture untouched in the material.
            /// </summary>
            public void AddFMDesktopFrame(Texture inputFrame, float rangeX, float rangeY, float rotationAngle, float desktopGamma, bool flipX, bool flipY, float scaleX, float scaleY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGBComposition.SetFloat("_ShowCursor", 0);

                MatRGBComposition.SetFloat("_FMDesktopFlipX", flipX ? 1 : 0);
                MatRGBComposition.SetFloat("_FMDesktopFlipY", flipY ? 1 : 0);
                MatRGBComposition.SetFloat("_FMDesktopScaleX", scaleX);
                MatRGBComposition.SetFloat("_FMDesktopScaleY", scaleY);
                MatRGBComposition.SetFloat("_FMDesktopOffsetX", offsetX);
                MatRGBComposition.SetFloat("_FMDesktopOffsetY", offsetY);

                MatRGBComposition.SetFloat("_FMDesktopRangeX", rangeX);
                MatRGBComposition.SetFloat("_FMDesktopRangeY", rangeY);

                MatRGBComposition.SetFloat("_RotationAngle", rotationAngle);
                MatRGBComposition.SetFloat("_FMDesktopGamma", desktopGamma);

                if (textureDesktopFrame != inputFrame)
                {
                    textureDesktopFrame = inputFrame;
                    MatRGBComposition.SetTexture("_MainTex", inputFrame);
                }
            }


            /// <summary>
            /// Runs at the start of every Encode to bring all targets and shader parameters in line
            /// with the requested size, layout and subsampling.
            /// </summary>
            private void UpdateRTYUV(int inputWidth, int inputHeight, FMYUVLayout inputYUVLayout, FMChromaSubsampling inputChromaSubsampling)
            {
                // Rebuilt only when the size changes; it is always ARGB32 with point filtering, so
                // composition works at 8 bits per channel even when the output is 16-bit.
                if (rt_rgb == null || rt_rgb.width != inputWidth || rt_rgb.height != inputHeight)
                {
                    if (rt_rgb != null)
                    {
                        rt_rgb.Release();
                        UnityEngine.Object.Destroy(rt_rgb);
                        rt_rgb = null;
                    }
                    rt_rgb = new RenderTexture(inputWidth,
                                                inputHeight,
                                                0,
                                                RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.Linear)
                    {
                        useMipMap = false,
                        autoGenerateMips = false
                    };
                    rt_rgb.filterMode = FilterMode.Point;
                    rt_rgb.Create();
                }

                RenderTextureFormat rtf = RenderTextureFormat.ARGB32;
                // This matches Subsampling44416, Subsampling42016 and Gray16, giving ring targets
                // with 16 bits per channel.
                if (inputChromaSubsampling.ToString().Contains("16"))
                {
                    rtf = RenderTextureFormat.ARGB64;
                }

                RenderTextureReadWrite rtw = RenderTextureReadWrite.Linear;
                // With no YUV layout the ring holds a plain RGB copy, so it uses sRGB read/write
                // instead of linear.
                if (inputYUVLayout == FMYUVLayout.None)
                {
                    rtw = RenderTextureReadWrite.sRGB;
                }

                // All eight slots are checked on every call, so a size change resizes the whole
                // ring at once.
                for (int i = 0; i < rtArrayLength; i++)
                {
                    GetAndCheckRenderTexture(ref rtArray[i], inputWidth, inputHeight, rtf, rtw);
                }

                // Mirrors the ring's precision: RGBA32 uses 4 bytes per pixel and RGBA64 uses 8,
                // so a 1920x1080 frame reads back as 8,294,400 or 16,588,800 bytes.
                TextureFormat tf = TextureFormat.RGBA32;
                if (inputChromaSubsampling.ToString().Contains("16"))
                {
                    tf = TextureFormat.RGBA64;
                }

                // Unlike the ring, this texture is rebuilt on a format change as well as a size
                // change.
                if (texture2D_yuv == null || texture2D_yuv.width != inputWidth || texture2D_yuv.height != inputHeight || texture2D_yuv.format != tf)
                {
                    if (texture2D_yuv != null)
                    {
                        UnityEngine.Object.Destroy(texture2D_yuv);
                    }
                    texture2D_yuv = new Texture2D(inputWidth, inputHeight, tf, false);
                    texture2D_yuv.filterMode = FilterMode.Point;
                    texture2D_yuv.Apply();
                }

                CheckAndCreateMaterial();
                // Sent on every Encode, so size and layout changes reach the shader even when no
                // texture had to be rebuilt.
                MatRGB2YUV.SetFloat("_TextureWidth", (float)inputWidth);
                MatRGB2YUV.SetFloat("_TextureHeight", (float)inputHeight);
                MatRGB2YUV.SetFloat("_YUVLayout", (float)inputYUVLayout);
                MatRGB2YUV.SetFloat("_ChromaSubsampling", (float)inputChromaSubsampling);
            }

            /// <summary>
            /// Takes the texture by ref so it can replace the caller's ring element in place.
            /// </summary>
            private void GetAndCheckRenderTexture(ref RenderTexture inputRT, int inputWidth, int inputHeight, RenderTextureFormat inputFormat, RenderTextureReadWrite renderTextureReadWrite = RenderTextureReadWrite.Linear)
            {
                // Only a size change triggers a rebuild; a texture that already has the right size
                // keeps the format and read/write mode it was created with.
                if (inputRT == null || inputRT.width != inputWidth || inputRT.height != inputHeight)
                {
                    if (inputRT != null)
                    {
                        inputRT.Release();
                        UnityEngine.Object.Destroy(inputRT);
                        inputRT = null;
                    }
                    inputRT = new RenderTexture(inputWidth,
                                                inputHeight,
                                                0,
                                                inputFormat,
                                                renderTextureReadWrite)
                    {
                        useMipMap = false,
                        autoGenerateMips = false
                    };

                    inputRT.filterMode = FilterMode.Point;
                    inputRT.Create();
                }
            }
            /// <summary>
            /// Reads a ring slot back into rawTextureData and reports it through the callback with
            /// the frame index, or reports null and -1 on failure.
            /// </summary>
            private void RenderTextureToRawTextureData(RenderTexture inputRT, Action<byte[], int> callback, bool asyncGPUReadback)
            {
                // Copied into a local so the async callback reports the index current when the
                // request was made, even if later Encode calls change renderTextureIndex before it
                // runs.
                int frameIndex = renderTextureIndex;
                try
                {
                    if (asyncGPUReadback)
                    {
                        if (inputRT != null)
                        {
                            // Request returns at once; the lambda runs later, when the GPU data is
                            // available.
                            AsyncGPUReadback.Request(inputRT, 0, request =>
                            {
                                // Decremented before checking for an error, so a failed request
                                // still frees its place in the pending count.
                                EncodingCountDecrease();

                                if (!request.hasError)
                                {
                                    nativeArrayYUV = request.GetData<byte>(0);
                                    // The bytes are copied out before the view is disposed, so the
                                    // callback gets data that outlives the request.
                                    FMCoreTools.NativeArrayCopyTo(nativeArrayYUV, ref rawTextureData);

                                    if (nativeArrayYUV.IsCreated)
                                    {
                                        nativeArrayYUV.Dispose();
                                    }

                                    callback(rawTextureData, frameIndex);//Final Image Frame Raw YUV Data
                                }
                                else
                                {
                                    // A failed readback is reported as null with index -1.
                                    callback(null, -1);
                                }
                            });
                        }
                        else
                        {
                            // No target to read: this undoes the increment made by Encode and
                            // reports failure.
                            EncodingCountDecrease();
                            callback(null, -1);
                        }
                    }
                    else
                    {
                        // Synchronous path: it stalls until the GPU finishes, then reads through
                        // the CPU texture. The frame is read back here, so it is no longer pending.
                        EncodingCountDecrease();
                        // ReadPixels copies from the active render texture, so the slot is made
                        // active for the read and the active texture is cleared afterwards.
                        RenderTexture.active = inputRT;
                        texture2D_yuv.ReadPixels(new Rect(0, 0, inputRT.width, inputRT.height), 0, 0);
                        texture2D_yuv.Apply();
                        RenderTexture.active = null;

                        nativeArrayYUV = texture2D_yuv.GetRawTextureData<byte>();
                        FMCoreTools.NativeArrayCopyTo(nativeArrayYUV, ref rawTextureData);

                        if (nativeArrayYUV.IsCreated)
                        {
                            nativeArrayYUV.Dispose();
                        }

                        callback(rawTextureData, frameIndex);//Final Image Frame Raw YUV Data
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and reported as null with -1, then unused memory and
                    // assets are collected.
                    Debug.Log("Failed Encoding YUV... | " + e);
                    callback(null, -1);
                    System.GC.Collect();
                    Resources.UnloadUnusedAssets();
                }
            }

            //Pure MonoCallback For Unity
            public void Encode(Texture inputTexture, int inputWidth, int inputHeight, FMYUVLayout inputYUVLayout, FMChromaSubsampling inputChromaSubsampling, bool asyncGPUReadback, int inputIndex, Action<byte[], int> callback)
            {
                // Stored before the busy check. The callback reports the index of the frame that
                // it reads back.
                renderTextureIndex = inputIndex;

                // Busy: the frame is dropped at once with null and -1, and no GPU work is done.
                if (EncodingTexture())
                {
                    callback(null, -1);
                    return;
                }

                // Targets must exist at the requested size before the blits below.
                UpdateRTYUV(inputWidth, inputHeight, inputYUVLayout, inputChromaSubsampling);
                if (inputTexture != null)
                {
                    var rtInput = inputTexture as RenderTexture;
                    // A texture array is sampled through _MainTexArray, so the blit has no source
                    // texture.
                    if (rtInput != null && rtInput.dimension == TextureDimension.Tex2DArray) // GPU-CPU read back PCActive Frame
                    {
                        MatRGBComposition.SetFloat("_UseTextureArray", 1.0f);
                        MatRGBComposition.SetTexture("_MainTexArray", inputTexture);
                        Graphics.Blit(null, rt_rgb, MatRGBComposition);
                    }
                    else
                    {
                        MatRGBComposition.SetFloat("_UseTextureArray", 0.0f);
                        // A Texture2D is also bound to _Main before the blit.
                        if (inputTexture is Texture2D)
                        {
                            MatRGBComposition.SetTexture("_Main", inputTexture);
                        }
                        Graphics.Blit(inputTexture, rt_rgb, MatRGBComposition);
                    }

                    // Advanced before the YUV pass, so this frame goes to a new slot and the slots
                    // of earlier pending readbacks are not overwritten.
                    updateRenderTextureIndex();

                    // With layout None the composed RGB is copied straight into the slot without
                    // the conversion shader.
                    if (inputYUVLayout != FMYUVLayout.None)
                    {
                        Graphics.Blit(rt_rgb, rtArray[rt_index], MatRGB2YUV);
                    }
                    else
                    {
                        Graphics.Blit(rt_rgb, rtArray[rt_index]);
                    }
                }

                // If inputTexture is null, nothing new is rendered and the current slot's previous
                // contents are read back. Each readback counts as pending until it is done.
                EncodingCountIncrease();
                // Reads the slot just written, or the current slot when no texture was given.
                RenderTextureToRawTextureData(rtArray[rt_index], callback, asyncGPUReadback);
            }

            //Pure NonMonoCallback For Unity
            public byte[] Encode(Texture inputTexture, int inputWidth, int inputHeight, FMYUVLayout inputYUVLayout, FMChromaSubsampling inputChromaSubsampling)
            {

                // This overload has no busy check: it renders into the next ring slot and then
                // stalls to read it back.
                UpdateRTYUV(inputWidth, inputHeight, inputYUVLayout, inputChromaSubsampling);
                if (inputTexture != null)
                {
                    var rtInput = inputTexture as RenderTexture;
                    if (rtInput != null && rtInput.dimension == TextureDimension.Tex2DArray) // GPU-CPU read back PCActive Frame
                    {
                        MatRGBComposition.SetFloat("_UseTextureArray", 1.0f);
                        MatRGBComposition.SetTexture("_MainTexArray", inputTexture);
                        Graphics.Blit(null, rt_rgb, MatRGBComposition);
                    }
                    else
                    {
                        MatRGBComposition.SetFloat("_UseTextureArray", 0.0f);
                        if (inputTexture is Texture2D)
                        {
                            MatRGBComposition.SetTexture("_Main", inputTexture);
                        }
                        Graphics.Blit(inputTexture, rt_rgb, MatRGBComposition);
                    }

                    updateRenderTextureIndex();

                    if (inputYUVLayout != FMYUVLayout.None)
                    {
                        Graphics.Blit(rt_rgb, rtArray[rt_index], MatRGB2YUV);
                    }
                    else
                    {
                        Graphics.Blit(rt_rgb, rtArray[rt_index]);
                    }
                }

                // The readback is done here, so it is pending only until it returns.
                EncodingCountIncrease();
                // The readback happens here, while the slot is active.
                RenderTexture.active = rtArray[rt_index];
                texture2D_yuv.ReadPixels(new Rect(0, 0, rtArray[rt_index].width, rtArray[rt_index].height), 0, 0);
                texture2D_yuv.Apply();
                RenderTexture.active = null;
                EncodingCountDecrease();

                // The result is copied out of the CPU texture's raw data and then returned.
                nativeArrayYUV = texture2D_yuv.GetRawTextureData<byte>();
                FMCoreTools.NativeArrayCopyTo(nativeArrayYUV, ref rawTextureData);

                if (nativeArrayYUV.IsCreated)
                {
                    nativeArrayYUV.Dispose();
                }

                return rawTextureData;//Final Image Frame Raw YUV Data
            }


        }

        public class FMYUVDecoder : IDisposable
        {
            /// <summary>
            /// Settings held until the next Decode, when UpdateRTRGB pushes them into the shader.
            /// </summary>
            private bool Mono;
            [Range(0.0f, 1.0f)]
            private float DeNoise;
            [Range(0.0f, 1.0f)]
            private float Sharpen;
            [Range(0.0f, 1.0f)]
            private float Dither;
            [Range(0.0f, 1.0f)]
            private float DitherTimeScale = 1;

            /// <summary>
            /// Applied to the output render texture on every UpdateRTRGB, so changes take effect
            /// without rebuilding it.
            /// </summary>
            private FilterMode TargetFilterMode = FilterMode.Point;
            private TextureWrapMode TargetWrapMode = TextureWrapMode.Clamp;
            /// <summary>
            /// Static, so one material serves every decoder instance; Dispose does not destroy it.
            /// </summary>
            private static Material MatYUV2RGB;
            /// <summary>
            /// Decoded RGB output handed to the callback; every Decode overwrites it.
            /// </summary>
            private RenderTexture rt_rgb;

            /// <summary>
            /// CPU texture that receives the raw YUV bytes before the conversion blit.
            /// </summary>
            private Texture2D texture2D_yuv;

            public FMYUVDecoder() { }
            ~FMYUVDecoder()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Unity objects may be destroyed on the main thread only, so the finalizer
            /// (disposing false) leaves them.
            /// </summary>
            private void Dispose(bool disposing)
            {
                // Only this instance's textures are released; the static material is left in
                // place.
                if (!disposing) return;
                if (rt_rgb != null) { rt_rgb.Release(); UnityEngine.Object.Destroy(rt_rgb); rt_rgb = null; }
                if (texture2D_yuv != null) { UnityEngine.Object.Destroy(texture2D_yuv); texture2D_yuv = null; }
            }
            public void Close()
            {
                Dispose();
            }

            /// <summary>
            /// The setters only store values; they reach the shader at the next Decode.
            /// </summary>
            public void SetMono(bool inputValue)
            {
                Mono = inputValue;
            }
            public void SetSharpen(float inputValue)
            {
                Sharpen = inputValue;
            }
            public void SetDither(float inputValue)
            {
                Dither = inputValue;
            }
            public void SetDitherTimeScale(float inputValue)
            {
                DitherTimeScale = inputValue;
            }

            public void SetDeNoise(float inputValue)
            {
                DeNoise = inputValue;
            }
            public void SetFilterMode(FilterMode inputValue)
            {
                TargetFilterMode = inputValue;
            }

            public void SetWrapMode(TextureWrapMode inputValue)
            {
                TargetWrapMode = inputValue;
            }

            /// <summary>
            /// Creates the shared material on first use by any decoder.
            /// </summary>
            private void CheckAndCreateMaterial()
            {
                if (MatYUV2RGB == null)
                {
                    MatYUV2RGB = new Material(Shader.Find("Hidden/FMConvertYUV2RGB"));
                }
            }

            /// <summary>
            /// Prepares the output and input textures for a frame and sends every shader parameter,
            /// including this instance's settings, because the material is shared.
            /// </summary>
            private void UpdateRTRGB(int inputWidth, int inputHeight, FMYUVLayout inputYUVLayout, FMChromaSubsampling inputChromaSubsampling, bool inputVerticalFlip)
            {
                // The output texture is rebuilt only on a size change and stays ARGB32 linear.
                if (rt_rgb == null || rt_rgb.width != inputWidth || rt_rgb.height != inputHeight)
                {
                    if (rt_rgb != null)
                    {
                        rt_rgb.Release();
                        UnityEngine.Object.Destroy(rt_rgb);
                        rt_rgb = null;
                    }
                    rt_rgb = new RenderTexture(inputWidth,
                                                inputHeight,
                                                0,
                                                RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.Linear)
                    {
                        useMipMap = false,
                        autoGenerateMips = false
                    };
                    rt_rgb.filterMode = TargetFilterMode;
                    rt_rgb.wrapMode = TargetWrapMode;
                    rt_rgb.Create();
                }

                // YUV data is loaded as 3 bytes per pixel, so a 1280x720 frame needs 2,764,800
                // bytes; layout None uses 4 bytes per pixel.
                TextureFormat tf = TextureFormat.RGB24;
                if (inputYUVLayout == FMYUVLayout.None)
                {
                    tf = TextureFormat.RGBA32;
                }

                // A size change or a change of texel format rebuilds this texture.
                if (texture2D_yuv == null || texture2D_yuv.width != inputWidth || texture2D_yuv.height != inputHeight || texture2D_yuv.format != tf)
                {
                    if (texture2D_yuv != null)
                    {
                        UnityEngine.Object.Destroy(texture2D_yuv);
                    }
                    // The texture is created linear so that raw YUV values are not converted from
                    // sRGB when sampled.
                    texture2D_yuv = new Texture2D(inputWidth, inputHeight, tf, mipCount: 1, linear: true);
                    texture2D_yuv.filterMode = FilterMode.Point;
                    texture2D_yuv.wrapMode = TextureWrapMode.Clamp;
                    texture2D_yuv.Apply();
                }

                CheckAndCreateMaterial();
                // Rebound on every call, since another decoder may have bound its own texture to
                // the shared material.
                MatYUV2RGB.SetTexture("_MainTex", texture2D_yuv);
                MatYUV2RGB.SetFloat("_VerticalFlip", inputVerticalFlip ? 1f : 0f);
                MatYUV2RGB.SetFloat("_TextureWidth", (float)inputWidth);
                MatYUV2RGB.SetFloat("_TextureHeight", (float)inputHeight);
                MatYUV2RGB.SetFloat("_YUVLayout", (float)inputYUVLayout);
                MatYUV2RGB.SetFloat("_ChromaSubsampling", (float)inputChromaSubsampling);

                MatYUV2RGB.SetFloat("_Mono", Mono ? 1 : 0);
                MatYUV2RGB.SetFloat("_DeNoise", DeNoise);

                MatYUV2RGB.SetFloat("_Sharpen", Sharpen);
                MatYUV2RGB.SetFloat("_Dither", Dither);
                MatYUV2RGB.SetFloat("_DitherTimeScale", DitherTimeScale);

                rt_rgb.filterMode = TargetFilterMode;
                rt_rgb.wrapMode = TargetWrapMode;
            }

            /// <summary>
            /// Loads frameData into the YUV texture, converts it to RGB in rt_rgb, and calls the
            /// callback once with the result or with null.
            /// </summary>
            public void Decode(FMFrameData frameData, FMYUVLayout inputYUVLayout, Action<RenderTexture> callback_renderTexture, bool autoFreeMemory)
            {
                // A non-positive size is reported as null without touching any texture.
                if (frameData.Width <= 0 || frameData.Height <= 0)
                {
                    callback_renderTexture(null);
                }
                else
                {
                    bool decoded = false;
                    try
                    {
                        // At least one source must be present; otherwise nothing is decoded and
                        // the callback gets null.
                        if ((frameData.YUVNativeArray.IsCreated || frameData.YUVPtr != IntPtr.Zero || frameData.YUVData != null))
                        {
                            UpdateRTRGB(frameData.Width, frameData.Height, inputYUVLayout, frameData.ChromaSubsampling, frameData.VerticalFlip);

                            // Sources are tried in the order pointer, native array, byte array,
                            // and only the first one present is used.
                            if (frameData.YUVPtr != IntPtr.Zero)
                            {
                                FMCoreTools.LoadRawTextureData(frameData.YUVPtr, frameData.YUVPtrLength, ref texture2D_yuv, false);
                            }
                            else if (frameData.YUVNativeArray.IsCreated)
                            {
                                FMCoreTools.LoadRawTextureData(frameData.YUVNativeArray, ref texture2D_yuv, false);
                            }
                            else if (frameData.YUVData != null)
                            {
                                texture2D_yuv.LoadRawTextureData(frameData.YUVData);
                                texture2D_yuv.Apply(updateMipmaps: false);
                            }

                            // The conversion shader reads texture2D_yuv, which was bound in
                            // UpdateRTRGB, and writes the RGB frame.
                            Graphics.Blit(texture2D_yuv, rt_rgb, MatYUV2RGB);
                            decoded = true;
                        }
                    }
                    catch
                    {
                        // Any exception during loading or conversion leaves decoded false, so the
                        // callback gets null.
                        Debug.Log("Failed Decoding YUV...");
                    }
                    finally
                    {
                        // Runs whether or not an exception was thrown, so the callback is always
                        // invoked once, with null unless the blit finished.
                        callback_renderTexture(decoded ? rt_rgb : null);
                    }
                }

                // The frame is freed only after the callback has run, and this also happens for
                // frames rejected by the size check.
                if (autoFreeMemory)
                {
                    frameData.Dispose();
                }
            }
        }

    }
}
