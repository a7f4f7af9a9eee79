// Composes the RGB picture that FMYUVCore.FMYUVEncoder converts to YUV: the source (or slice 0 of
// _MainTexArray), cropped and flipped; with the webcam enabled, the webcam texture behind it
// (mixed reality background, the source drawn over it by its alpha); in Desktop capture mode
// (_FMMediaCaptureMode 3) the desktop frame placed, rotated and gamma-corrected, with the cursor
// drawn at the cursor point. Limited-range YUV (desktop capture) maps the colour into 16..235.
Shader "Hidden/FMConvertRGBComposition"
{
    Properties
    {
        _MainTex ("Source", 2D) = "black" {}
        _Main ("Source Texture2D (the same texture Blit binds as _MainTex)", 2D) = "black" {}
        _MainTexArray ("Source Texture Array", 2DArray) = "" {}
        _UseTextureArray ("Use Texture Array", Float) = 0
        _FMMediaCaptureMode ("Capture Mode (3 Desktop)", Float) = 0
        _UseLimitedRangeYUV ("Use Limited Range YUV", Float) = 0
        _CropFlipX ("Crop Flip X", Float) = 0
        _CropFlipY ("Crop Flip Y", Float) = 0
        _CropRangeX ("Crop Range X", Float) = 1
        _CropRangeY ("Crop Range Y", Float) = 1
        _CropOffsetX ("Crop Offset X", Float) = 0
        _CropOffsetY ("Crop Offset Y", Float) = 0
        _EnabledWebcam ("Enabled Webcam", Float) = 0
        _WebcamTex ("Webcam", 2D) = "black" {}
        _WebFlipX ("Webcam Flip X", Float) = 0
        _WebFlipY ("Webcam Flip Y", Float) = 0
        _WebScaleX ("Webcam Scale X", Float) = 1
        _WebScaleY ("Webcam Scale Y", Float) = 1
        _WebOffsetX ("Webcam Offset X", Float) = 0
        _WebOffsetY ("Webcam Offset Y", Float) = 0
        _FMDesktopFlipX ("Desktop Flip X", Float) = 0
        _FMDesktopFlipY ("Desktop Flip Y", Float) = 0
        _FMDesktopScaleX ("Desktop Scale X", Float) = 1
        _FMDesktopScaleY ("Desktop Scale Y", Float) = 1
        _FMDesktopOffsetX ("Desktop Offset X", Float) = 0
        _FMDesktopOffsetY ("Desktop Offset Y", Float) = 0
        _FMDesktopRangeX ("Desktop Range X", Float) = 1
        _FMDesktopRangeY ("Desktop Range Y", Float) = 1
        _RotationAngle ("Rotation Angle (degrees)", Float) = 0
        _FMDesktopGamma ("Desktop Gamma", Float) = 1
        _ShowCursor ("Show Cursor", Float) = 0
        _CursorTex ("Cursor", 2D) = "black" {}
        _FrameWidth ("Frame Width", Float) = 1
        _FrameHeight ("Frame Height", Float) = 1
        _CursorWidth ("Cursor Width", Float) = 32
        _CursorHeight ("Cursor Height", Float) = 32
        _MonitorScaling ("Monitor Scaling", Float) = 1
        _CursorPointX ("Cursor Point X", Float) = 0
        _CursorPointY ("Cursor Point Y", Float) = 0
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

            sampler2D _MainTex, _Main, _WebcamTex, _CursorTex;
            UNITY_DECLARE_TEX2DARRAY(_MainTexArray);
            float _UseTextureArray, _FMMediaCaptureMode, _UseLimitedRangeYUV;
            float _CropFlipX, _CropFlipY, _CropRangeX, _CropRangeY, _CropOffsetX, _CropOffsetY;
            float _EnabledWebcam, _WebFlipX, _WebFlipY, _WebScaleX, _WebScaleY, _WebOffsetX, _WebOffsetY;
            float _FMDesktopFlipX, _FMDesktopFlipY, _FMDesktopScaleX, _FMDesktopScaleY, _FMDesktopOffsetX, _FMDesktopOffsetY;
            float _FMDesktopRangeX, _FMDesktopRangeY, _RotationAngle, _FMDesktopGamma;
            float _ShowCursor, _FrameWidth, _FrameHeight, _CursorWidth, _CursorHeight, _MonitorScaling, _CursorPointX, _CursorPointY;

            float2 Flip(float2 uv, float flipX, float flipY)
            {
                return float2(flipX > 0.5 ? 1 - uv.x : uv.x, flipY > 0.5 ? 1 - uv.y : uv.y);
            }

            bool Inside(float2 uv) { return all(uv >= 0) && all(uv <= 1); }

            // The desktop frame placed by scale and offset, rotated about its centre, cropped to
            // its range, with the cursor (its hot spot at the cursor point) drawn over it.
            float4 Desktop(float2 uv)
            {
                float2 placed = (uv - float2(_FMDesktopOffsetX, _FMDesktopOffsetY)) / float2(_FMDesktopScaleX, _FMDesktopScaleY);
                float angle = radians(_RotationAngle);
                float2 centred = placed - 0.5;
                placed = float2(centred.x * cos(angle) - centred.y * sin(angle), centred.x * sin(angle) + centred.y * cos(angle)) + 0.5;
                if (!Inside(placed)) return float4(0, 0, 0, 1);
                float2 frameUV = Flip(placed, _FMDesktopFlipX, _FMDesktopFlipY) * float2(_FMDesktopRangeX, _FMDesktopRangeY);
                float4 colour = tex2D(_MainTex, frameUV);
                colour.rgb = pow(saturate(colour.rgb), _FMDesktopGamma);
                if (_ShowCursor > 0.5)
                {
                    // Frame pixels from the top left; the cursor point is in monitor points.
                    float2 pixel = float2(frameUV.x * _FrameWidth, (1 - frameUV.y) * _FrameHeight);
                    float2 cursorSize = float2(_CursorWidth, _CursorHeight) * _MonitorScaling;
                    float2 cursorUV = (pixel - float2(_CursorPointX, _CursorPointY) * _MonitorScaling) / cursorSize;
                    if (Inside(cursorUV))
                    {
                        float4 cursor = tex2D(_CursorTex, float2(cursorUV.x, 1 - cursorUV.y));
                        colour.rgb = lerp(colour.rgb, cursor.rgb, cursor.a);
                    }
                }
                colour.a = 1;
                return colour;
            }

            float4 frag (v2f_img i) : SV_Target
            {
                float4 colour;
                if (_FMMediaCaptureMode > 2.5)
                    colour = Desktop(i.uv);
                else
                {
                    float2 uv = Flip(i.uv, _CropFlipX, _CropFlipY) * float2(_CropRangeX, _CropRangeY) + float2(_CropOffsetX, _CropOffsetY);
                    colour = _UseTextureArray > 0.5 ? UNITY_SAMPLE_TEX2DARRAY(_MainTexArray, float3(uv, 0)) : tex2D(_MainTex, uv);
                    if (_EnabledWebcam > 0.5)
                    {
                        float2 webUV = Flip((i.uv - float2(_WebOffsetX, _WebOffsetY)) / float2(_WebScaleX, _WebScaleY), _WebFlipX, _WebFlipY);
                        float4 webcam = Inside(webUV) ? tex2D(_WebcamTex, webUV) : float4(0, 0, 0, 1);
                        colour = float4(lerp(webcam.rgb, colour.rgb, colour.a), 1);
                    }
                }
                if (_UseLimitedRangeYUV > 0.5)
                    colour.rgb = (16.0 + colour.rgb * 219.0) / 255.0;
                return colour;
            }
            ENDCG
        }
    }
}
