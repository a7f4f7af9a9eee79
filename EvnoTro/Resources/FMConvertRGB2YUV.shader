// Converts the composed RGB picture into YUV bytes for FMYUVCore.FMYUVEncoder. The target's raw
// data is read back as bytes (its bottom row first): each texel carries four consecutive samples
// of the YUV stream, one a channel, so the 16-bit subsamplings (ARGB64 targets) give two bytes a
// sample. The stream is the one the codecs read: Y plane, top row first, rows tightly packed, then
// U and V planes (Planar), interleaved U V (SemiPlanar, NV12) or V U (NV21) pairs, or Y U V per
// pixel (Packed). BT.601 full range.
Shader "Hidden/FMConvertRGB2YUV"
{
    Properties
    {
        _MainTex ("Composed RGB", 2D) = "black" {}
        _TextureWidth ("Width", Float) = 1
        _TextureHeight ("Height", Float) = 1
        _YUVLayout ("YUV Layout (1 Planar, 2 SemiPlanar, 3 Packed, 4 NV12, 5 NV21)", Float) = 1
        _ChromaSubsampling ("Chroma Subsampling (0 444, 2 420, 3 Gray; +10 for 16 bits)", Float) = 2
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
            float _TextureWidth, _TextureHeight, _YUVLayout, _ChromaSubsampling;

            // YUV of the picture's pixel (x, y), y counted from the top row.
            float3 YUVAt(uint x, uint y)
            {
                float2 uv = float2((x + 0.5) / _TextureWidth, 1.0 - (y + 0.5) / _TextureHeight);
                float3 rgb = tex2Dlod(_MainTex, float4(uv, 0, 0)).rgb;
                return float3(dot(rgb, float3(0.299, 0.587, 0.114)),
                              dot(rgb, float3(-0.168736, -0.331264, 0.5)) + 0.5,
                              dot(rgb, float3(0.5, -0.418688, -0.081312)) + 0.5);
            }

            // Chroma of block (cx, cy): one pixel for 4:4:4, the mean of 2x2 pixels for 4:2:0.
            float2 ChromaAt(uint cx, uint cy, uint subsampling)
            {
                if (subsampling == 0) return YUVAt(cx, cy).yz;
                return (YUVAt(2 * cx, 2 * cy).yz + YUVAt(2 * cx + 1, 2 * cy).yz
                      + YUVAt(2 * cx, 2 * cy + 1).yz + YUVAt(2 * cx + 1, 2 * cy + 1).yz) * 0.25;
            }

            // Sample s of the YUV stream; past its end, 0.
            float SampleAt(uint s)
            {
                uint width = (uint)_TextureWidth, height = (uint)_TextureHeight;
                uint yuvLayout = (uint)_YUVLayout, subsampling = (uint)_ChromaSubsampling % 10;
                uint chromaWidth = subsampling == 0 ? width : width / 2;
                uint chromaHeight = subsampling == 0 ? height : height / 2;
                uint luma = width * height, chroma = subsampling == 3 ? 0 : chromaWidth * chromaHeight;
                if (yuvLayout == 3)
                {
                    uint pixel = s / 3, component = s % 3;
                    if (pixel >= luma) return 0;
                    uint x = pixel % width, y = pixel / width;
                    if (component == 0) return YUVAt(x, y).x;
                    if (chroma == 0) return 0.5;
                    uint shift = subsampling == 0 ? 0 : 1;
                    return ChromaAt(x >> shift, y >> shift, subsampling)[component - 1];
                }
                if (s < luma) return YUVAt(s % width, s / width).x;
                s -= luma;
                if (s >= 2 * chroma) return 0;
                uint index = yuvLayout == 1 ? s % chroma : s / 2;
                uint component = yuvLayout == 1 ? s / chroma : (yuvLayout == 5 ? 1 - s % 2 : s % 2);
                return ChromaAt(index % chromaWidth, index / chromaWidth, subsampling)[component];
            }

            float4 frag (v2f_img i) : SV_Target
            {
                uint texel = (uint)(i.uv.y * _TextureHeight) * (uint)_TextureWidth + (uint)(i.uv.x * _TextureWidth);
                return float4(SampleAt(texel * 4), SampleAt(texel * 4 + 1), SampleAt(texel * 4 + 2), SampleAt(texel * 4 + 3));
            }
            ENDCG
        }
    }
}
