// Stand-in for the Unity engine (not Unity): textures keep their pixels as bytes in CPU memory,
// Graphics.Blit copies pixels (a material's shader is not run: the renderer is not rebuilt), and
// Material keeps the values set on it.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        R8 = 63,
        BGRA32 = 14,
        RGBA64 = 74,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGB64 = 10,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        // Pinned, so that a NativeArray view of the pixels stays valid while the texture lives.
        internal byte[] data;
        // Byte offsets of red, green, blue and alpha in a pixel (-1: absent), bytes a channel
        // and bytes a pixel.
        internal int[] channels;
        internal int channelBytes, pixelBytes;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        internal void Allocate(int w, int h, int bytesPerPixel, int bytesPerChannel, params int[] channelOffsets)
        {
            width = w;
            height = h;
            pixelBytes = bytesPerPixel;
            channelBytes = bytesPerChannel;
            channels = channelOffsets;
            data = GC.AllocateArray<byte>(w * h * bytesPerPixel, pinned: true);
        }

        // One channel as a 16-bit value; an absent alpha reads as opaque.
        internal int Read(int pixel, int channel)
        {
            int offset = channels[channel];
            if (offset < 0) return channel == 3 ? 65535 : 0;
            int at = pixel * pixelBytes + offset;
            return channelBytes == 2 ? data[at] | data[at + 1] << 8 : data[at] * 257;
        }

        internal void Write(int pixel, int channel, int value)
        {
            int offset = channels[channel];
            if (offset < 0) return;
            int at = pixel * pixelBytes + offset;
            if (channelBytes == 2) { data[at] = (byte)value; data[at + 1] = (byte)(value >> 8); }
            else data[at] = (byte)(value >> 8);
        }

        // Copies a block of pixels, converting between formats; rows count from the bottom.
        internal static void CopyPixels(Texture source, int sourceX, int sourceY, Texture destination, int destinationX, int destinationY, int w, int h)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int from = (sourceY + y) * source.width + sourceX + x;
                    int to = (destinationY + y) * destination.width + destinationX + x;
                    for (int c = 0; c < 4; c++) destination.Write(to, c, source.Read(from, c));
                }
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// mipChain and linear are ignored and only one level is stored, so the raw data is width *
        /// height * bytes-a-pixel long. In Unity, a texture with a mip chain also holds every
        /// smaller level in its raw data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            format = textureFormat;
            switch (textureFormat)
            {
                case TextureFormat.Alpha8: Allocate(width, height, 1, 1, -1, -1, -1, 0); break;
                case TextureFormat.R8: Allocate(width, height, 1, 1, 0, -1, -1, -1); break;
                case TextureFormat.RGB24: Allocate(width, height, 3, 1, 0, 1, 2, -1); break;
                case TextureFormat.BGRA32: Allocate(width, height, 4, 1, 2, 1, 0, 3); break;
                case TextureFormat.RGBA64: Allocate(width, height, 8, 2, 0, 2, 4, 6); break;
                default: Allocate(width, height, 4, 1, 0, 1, 2, 3); break;
            }
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount > 1, linear) { }

        /// <summary>
        /// nativeTex is ignored and a blank texture is made, and UpdateExternalTexture below does
        /// nothing; in Unity both tie the texture to the given native texture.
        /// </summary>
        public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex)
        {
            return new Texture2D(width, height, format, mipChain, linear);
        }

        public void UpdateExternalTexture(IntPtr nativeTex) { }

        public void LoadRawTextureData(byte[] source)
        {
            if (source.Length < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(source, data, data.Length);
        }

        public void LoadRawTextureData(IntPtr source, int size)
        {
            if (size < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            System.Runtime.InteropServices.Marshal.Copy(source, data, 0, data.Length);
        }

        public unsafe void LoadRawTextureData<T>(NativeArray<T> source) where T : unmanaged
        {
            LoadRawTextureData((IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(source), source.Length * sizeof(T));
        }

        public byte[] GetRawTextureData() { return (byte[])data.Clone(); }

        /// <summary>A view of the texture's own bytes, valid while the texture lives.</summary>
        public unsafe NativeArray<T> GetRawTextureData<T>() where T : unmanaged
        {
            fixed (byte* pixels = data)
                return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(pixels, data.Length / sizeof(T), Allocator.None);
        }

        /// <summary>Copies pixels from RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            // The copy is clipped to both textures, whereas Unity reports an error when the
            // rectangle reaches outside the active render target.
            int w = Math.Min((int)source.width, Math.Min(active.width - (int)source.x, width - destX));
            int h = Math.Min((int)source.height, Math.Min(active.height - (int)source.y, height - destY));
            CopyPixels(active, (int)source.x, (int)source.y, this, destX, destY, w, h);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes; Unity also uploads the pixels to the GPU and by
            // default rebuilds the mip levels.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.format = format;
            if (format == RenderTextureFormat.ARGB64) Allocate(width, height, 8, 2, 0, 2, 4, 6);
            else Allocate(width, height, 4, 1, 0, 1, 2, 3);
        }

        /// <summary>
        /// Create reports success and Release frees nothing, as the pixels live only in the managed
        /// array; Unity creates and frees GPU memory here.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination, scaled by nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Texture.CopyPixels(source, x * source.width / dest.width, y * source.height / dest.height, dest, x, y, 1, 1);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Shader shader { get; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { return floats.TryGetValue(name, out float value) ? value : 0f; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture value) ? value : null; }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2,
        Tex2DArray = 5,
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        public bool done => true;

        public unsafe NativeArray<T> GetData<T>(int layer = 0) where T : unmanaged
        {
            fixed (byte* bytes = data)
                return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(bytes, data.Length / sizeof(T), Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Reads the texture's bytes back and calls back with them at once.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest { data = GC.AllocateArray<byte>(src.data.Length, pinned: true) };
            Array.Copy(src.data, request.data, src.data.Length);
            // The callback runs before Request returns and mipIndex is ignored; Unity completes
            // the request and calls back on a later frame.
            callback?.Invoke(request);
            return request;
        }
    }
}
