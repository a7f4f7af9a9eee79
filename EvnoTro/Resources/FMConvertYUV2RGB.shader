// Converts the decoders' YUV bytes into RGB for FMYUVCore.FMYUVDecoder. The bytes are loaded into
// an RGB24 texture (3 bytes a texel, raw data from its bottom row) and read back here byte by byte
// in the yuvLayout the codecs write: Y plane, top row first, rows tightly packed, then U and V
// planes (Planar), U V (SemiPlanar, NV12) or V U (NV21) pairs, or Y U V per pixel (Packed); the
// 16-bit subsamplings take two bytes a sample, low byte first. BT.601 full range. Optional mono,
// denoise, sharpen and dither filters.
Shader "Hidden/FMConvertYUV2RGB"
{
    Properties
    {
        _MainTex ("YUV bytes (RGB24)", 2D) = "black" {}
        _VerticalFlip ("Vertical Flip", Float) = 0
        _TextureWidth ("Width", Float) = 1
        _TextureHeight ("Height", Float) = 1
        _YUVLayout ("YUV Layout (1 Planar, 2 SemiPlanar, 3 Packed, 4 NV12, 5 NV21)", Float) = 1
        _ChromaSubsampling ("Chroma Subsampling (0 444, 2 420, 3 Gray; +10 for 16 bits)", Float) = 2
        _Mono ("Mono", Float) = 0
        _DeNoise ("DeNoise", Range(0, 1)) = 0
        _Sharpen ("Sharpen", Range(0, 1)) = 0
        _Dither ("Dither", Range(0, 1)) = 0
        _DitherTimeScale ("Dither Time Scale", Range(0, 1)) = 1
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma target 3.5
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            float _VerticalFlip, _TextureWidth, _TextureHeight, _YUVLayout, _ChromaSubsampling;
            float _Mono, _DeNoise, _Sharpen, _Dither, _DitherTimeScale;

            float ByteAt(uint i)
            {
                uint texel = i / 3, channel = i % 3;
                float2 uv = float2(texel % (uint)_TextureWidth + 0.5, texel / (uint)_TextureWidth + 0.5) / float2(_TextureWidth, _TextureHeight);
                float3 bytes = tex2Dlod(_MainTex, float4(uv, 0, 0)).rgb;
                return channel == 0 ? bytes.r : channel == 1 ? bytes.g : bytes.b;
            }

            float SampleAt(uint s)
            {
                if (_ChromaSubsampling < 10) return ByteAt(s);
                return (ByteAt(2 * s) * 255.0 + ByteAt(2 * s + 1) * 65280.0) / 65535.0;
            }

            // RGB of pixel (x, y), y counted from the top row; coordinates are clamped to the picture.
            float3 RGBAt(int px, int py)
            {
                uint width = (uint)_TextureWidth, height = (uint)_TextureHeight;
                uint x = (uint)clamp(px, 0, (int)width - 1), y = (uint)clamp(py, 0, (int)height - 1);
                uint yuvLayout = (uint)_YUVLayout, subsampling = (uint)_ChromaSubsampling % 10;
                uint chromaWidth = subsampling == 0 ? width : width / 2;
                uint chromaHeight = subsampling == 0 ? height : height / 2;
                uint luma = width * height, shift = subsampling == 0 ? 0 : 1;
                uint block = min(y >> shift, chromaHeight - 1) * chromaWidth + min(x >> shift, chromaWidth - 1);
                float3 yuv = float3(0, 0.5, 0.5);
                if (yuvLayout == 3)
                    yuv = float3(SampleAt((y * width + x) * 3), SampleAt((y * width + x) * 3 + 1), SampleAt((y * width + x) * 3 + 2));
                else
                {
                    yuv.x = SampleAt(y * width + x);
                    if (subsampling != 3 && yuvLayout == 1)
                        yuv.yz = float2(SampleAt(luma + block), SampleAt(luma + chromaWidth * chromaHeight + block));
                    else if (subsampling != 3)
                        yuv.yz = yuvLayout == 5 ? float2(SampleAt(luma + 2 * block + 1), SampleAt(luma + 2 * block))
                                             : float2(SampleAt(luma + 2 * block), SampleAt(luma + 2 * block + 1));
                }
                if (_Mono > 0.5) return yuv.xxx;
                yuv.yz -= 0.5;
                return float3(yuv.x + 1.402 * yuv.z, yuv.x - 0.344136 * yuv.y - 0.714136 * yuv.z, yuv.x + 1.772 * yuv.y);
            }

            float4 frag (v2f_img i) : SV_Target
            {
                int x = (int)(i.uv.x * _TextureWidth);
                int row = (int)(i.uv.y * _TextureHeight);
                int y = _VerticalFlip > 0.5 ? row : (int)_TextureHeight - 1 - row;
                float3 rgb = RGBAt(x, y);
                float3 around = (RGBAt(x - 1, y) + RGBAt(x + 1, y) + RGBAt(x, y - 1) + RGBAt(x, y + 1)) * 0.25;
                rgb = lerp(rgb, around, _DeNoise);
                rgb += (rgb - around) * _Sharpen;
                float noise = frac(sin(dot(float3(x, y, _Time.y * _DitherTimeScale), float3(12.9898, 78.233, 37.719))) * 43758.5453);
                rgb += (noise - 0.5) * _Dither * (4.0 / 255.0);
                return float4(saturate(rgb), 1);
            }
            ENDCG
        }
    }
}
