using System;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;
#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Android;
#endif
using UnityEngine.UI;
using System.Linq;
using System.Threading.Tasks;

namespace EvnoTro.FMMedia
{
    public static class FMMediaCore
    {
        public static int DefaultPadSize = 32;

        #region Android

        // Use static references to improve performance
        private static bool FMNMedia_NativeEncoder_VP8 = false;
        private static bool FMNMedia_NativeEncoder_VP9 = false;
        private static bool FMNMedia_NativeEncoder_AV1 = false;
        private static bool FMNMedia_NativeEncoder_AVC = false;
        private static bool FMNMedia_NativeDecoder_VP8 = false;
        private static bool FMNMedia_NativeDecoder_VP9 = false;
        private static bool FMNMedia_NativeDecoder_AV1 = false;
        private static bool FMNMedia_NativeDecoder_AVC = false;

        #endregion Android

        // Windows DLL Functions
        #region Windows

        // Use static references to improve performance
        public static string MF_Codecs = "";
        static bool MF_RequestingCodecs = false;

        // see https://learn.microsoft.com/en-us/windows/win32/medfound/mft-enum-flag
        public enum FMMFT_ENUM_FLAG
        {
            MFT_ENUM_FLAG_SYNCMFT = 0x00000001,
            MFT_ENUM_FLAG_ASYNCMFT = 0x00000002,
            MFT_ENUM_FLAG_HARDWARE = 0x00000004,
            MFT_ENUM_FLAG_FIELDOFUSE = 0x00000008,
            MFT_ENUM_FLAG_LOCALMFT = 0x00000010,
            MFT_ENUM_FLAG_TRANSCODE_ONLY = 0x00000020,
            MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040,
            MFT_ENUM_FLAG_SORTANDFILTER_APPROVED_ONLY = MFT_ENUM_FLAG_SORTANDFILTER | 0x00000080,
            MFT_ENUM_FLAG_SORTANDFILTER_WEB_ONLY = MFT_ENUM_FLAG_SORTANDFILTER | 0x00000100,
            MFT_ENUM_FLAG_SORTANDFILTER_WEB_ONLY_EDGEMODE = MFT_ENUM_FLAG_SORTANDFILTER | 0x00000200,
            MFT_ENUM_FLAG_UNTRUSTED_STOREMFT = 0x00000400,
            MFT_ENUM_FLAG_ALL = 0x0000003F
        }

        // see https://learn.microsoft.com/en-us/dotnet/api/mediafoundation.mftcategories?view=net-8.0-windows7.0
        public enum FMMFT_ENUM_Category
        {
            MFT_CATEGORY_AUDIO_DECODER = 1,
            MFT_CATEGORY_AUDIO_EFFECT = 2,
            MFT_CATEGORY_AUDIO_ENCODER = 3,
            MFT_CATEGORY_DEMULTIPLEXER = 4,
            MFT_CATEGORY_MULTIPLEXER = 5,
            MFT_CATEGORY_OTHER = 6,
            MFT_CATEGORY_VIDEO_DECODER = 7,
            MFT_CATEGORY_VIDEO_EFFECT = 8,
            MFT_CATEGORY_VIDEO_RENDERER_EFFECT = 9,
            MFT_CATEGORY_VIDEO_ENCODER = 10,
            MFT_CATEGORY_VIDEO_PROCESSOR = 11
        }

        const string libName = "libfmmedia";

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmcoretoolsmf_getCodecs(int mftCategory, int mftFlag, IntPtr outputPtr);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmcoretoolsmf_getAllCodecs(IntPtr outputPtr, nuint maxOutputSize);

        #endregion Windows


        /// <summary>
        /// Callback delegate
        /// </summary>
        /// <param name="callbackPtr"></param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnFMCallback(IntPtr callbackPtr);

        /// <summary>
        /// Callback buffer delegate
        /// </summary>
        /// <param name="callbackPtr"></param>
        /// <param name="data"></param>
        /// <param name="size"></param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnFMCallbackBuffer(IntPtr callbackPtr, IntPtr data, nuint size);

        public static void MatchPadSize(ref Vector2 ref_resolution)
        {
            int padSize = 16;
            if (ref_resolution.x > 2048 || ref_resolution.y > 2048) padSize = 64;
            else
            if (ref_resolution.x > 1920 || ref_resolution.y > 1080) padSize = 32;
            else
            if (ref_resolution.x > 1024 || ref_resolution.y > 720) padSize = 16;

            // floor to nearest padSize multiple
            ref_resolution.x = Mathf.FloorToInt(ref_resolution.x / padSize) * padSize;
            ref_resolution.y = Mathf.FloorToInt(ref_resolution.y / padSize) * padSize;
            // if less than padSize, set to padSize
            if (ref_resolution.x < padSize) ref_resolution.x = padSize;
            if (ref_resolution.y < padSize) ref_resolution.y = padSize;
        }

        public static FMMediaAudioSampleRate GetClosestFMMediaAudioSampleRate(int systemSampleRate)
        {
            return Enum.GetValues(typeof(FMMediaAudioSampleRate)).Cast<FMMediaAudioSampleRate>()
                .OrderBy(rate => Math.Abs((int)rate - systemSampleRate))
                .First();
        }

        #region Bitrate Calculation

        /// <summary>
        /// Approximate Bitrate calculation for different VPX versions
        /// </summary>
        /// <param name="inputWidth"></param>
        /// <param name="inputHeight"></param>
        /// <param name="inputFramerate"></param>
        /// <param name="inputQualityScale01"></param>
        /// <returns></returns>
        public static int GetVPXBitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01, FMMediaVPXVersion vpxVersion)
        {
            if(vpxVersion == FMMediaVPXVersion.VP8) return GetVP8Bitrate(inputWidth, inputHeight, inputFramerate, inputQualityScale01);
            else return GetVP9Bitrate(inputWidth, inputHeight, inputFramerate, inputQualityScale01);
        }
        
        public static int GetVP8Bitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01)
        {
            float qualityFactor = Mathf.Lerp(0.005f, 0.025f, inputQualityScale01);
            int result = (int)(inputWidth * inputHeight * inputFramerate * qualityFactor * 8);
            if (result < 100) result = 100;
            return result;
        }

        public static int GetVP9Bitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01)
        {
            float qualityFactor = Mathf.Lerp(0.0035f, 0.013f, inputQualityScale01);
            int result = (int)(inputWidth * inputHeight * inputFramerate * qualityFactor * 8);
            if (result < 100) result = 100;
            return result;
        }

        public static int GetAV1Bitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01)
        {
            float qualityFactor = Mathf.Lerp(0.0025f, 0.01f, inputQualityScale01);
            int result = (int)(inputWidth * inputHeight * inputFramerate * qualityFactor * 8);
            if (result < 100) result = 100;
            return result;
        }

        public static int GetAVCBitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01)
        {
            float qualityFactor = Mathf.Lerp(0.004f, 0.02f, inputQualityScale01);
            int result = (int)(inputWidth * inputHeight * inputFramerate * qualityFactor * 8);
            if (result < 100) result = 100;
            return result;
        }

        #endregion Bitrate Calculation


        #region avc1 nalu format
        public enum NALUFormat
        {
            AVCC = 1,
            AnnexB = 2
        }

        public enum FMMediaNalUnitType : byte
        {
            Unspecified = 0,
            NonIDRSlice = 1,
            DpaSlice = 2,
            DpbSlice = 3,
            DpcSlice = 4,
            IDRSlice = 5,
            SEI = 6,                // Supplemental enhancement information" 
            SPS = 7,                // Sequence parameter set
            PPS = 8,                // Picture parameter set
            AUD = 9,                // Access unit delimiter
            EndOfSequence = 10,
            EndOfStream = 11,
            FillerData = 12,
            SPS_Extension = 13,     // Sequence parameter set extension
            PrefixNALUnit = 14,
            SubsetSPS = 15,
            Reserved = 24
        }
        public static void PrintHex(byte[] data)
        {
            int printLen = Math.Min(data.Length, 100);
            string hex = "";
            for (int i = 0; i < printLen; i++)
            {
                hex += string.Format("{0:X2} ", data[i]);
            }
            Debug.Log(hex);
        }

        public static string GetHex(byte[] data, int maxLength = 100)
        {
            int printLen = Math.Min(data.Length, maxLength);
            string hex = "";
            for (int i = 0; i < printLen; i++)
            {
                hex += string.Format("{0:X2} ", data[i]);
            }
            return hex;
        }

        // Annex B format: NAL units are preceded by start codes.
        public static bool IsAnnexBFormat(byte[] data)
        {

            if (data == null || data.Length < 4)
                return false;

            // Check for 3-byte start code (0x000001)
            if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01)
                return true;

            // Check for 4-byte start code (0x00000001)
            if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00 && data[3] == 0x01)
                return true;

            return false;
        }

        // Check the NAL unit type in an AVCC or Annex B format.
        public static FMMediaNalUnitType GetFMMediaNalUnitType(byte[] data, int inOffset = 0)
        {

            int offset = 0;
            int length = 0;
            if (IsAnnexBFormat(data))
                return GetNalUnitTypesFromAnnexB(data, inOffset, out offset, out length);
            else
                return GetNalUnitTypesFromAVCC(data, inOffset, out offset, out length);
        }

        // without parameterized getter
        public static FMMediaCore.FMMediaNalUnitType GetFMMediaNalUnitType(byte[] data)
        {

            int offset = 0;
            int length = 0;
            if (IsAnnexBFormat(data))
                return GetNalUnitTypesFromAnnexB(data, 0, out offset, out length);
            else
                return GetNalUnitTypesFromAVCC(data, 0, out offset, out length);
        }

        public static FMMediaNalUnitType GetFMMediaNalUnitTypeSPS(byte[] data, int inOffset, out byte[] sps)
        {

            int offset = 0;
            int length = 0;
            sps = null;
            // Annex B format: NAL units are preceded by start codes.
            FMMediaNalUnitType result = (IsAnnexBFormat(data)) ? GetNalUnitTypesFromAnnexB(data, inOffset, out offset, out length) : GetNalUnitTypesFromAVCC(data, inOffset, out offset, out length);
            if (result == FMMediaNalUnitType.SPS)
            {
                if (length > 0)
                {
                    sps = new byte[length];
                    Buffer.BlockCopy(data, offset, sps, 0, length);
                }
            }
            return result;
        }

        public static FMMediaNalUnitType GetFMMediaNalUnitTypePPS(byte[] data, int inOffset, out byte[] pps)
        {

            int offset = 0;
            int length = 0;
            pps = null;
            // Annex B format: NAL units are preceded by start codes.
            FMMediaNalUnitType result = (IsAnnexBFormat(data)) ? GetNalUnitTypesFromAnnexB(data, inOffset, out offset, out length) :
                GetNalUnitTypesFromAVCC(data, inOffset, out offset, out length);
            if (result == FMMediaNalUnitType.PPS)
            {
                if (length > 0)
                {
                    pps = new byte[length];
                    Buffer.BlockCopy(data, offset, pps, 0, length);
                }
            }
            return result;
        }

        public static FMMediaNalUnitType GetNalUnitTypesFromAVCC(byte[] data, int inOffset, out int offset, out int length)
        {

            offset = inOffset;
            length = 0;
            FMMediaNalUnitType result = FMMediaNalUnitType.Unspecified;

            if (data == null || data.Length - offset < 5)  // Need at least 4-byte length + 1 byte NAL header
                return result;

            // Read 4-byte big-endian length
            int nalUnitLength = (data[offset] << 24) |
                               (data[offset + 1] << 16) |
                               (data[offset + 2] << 8) |
                               data[offset + 3];

            if (nalUnitLength <= 0 || nalUnitLength + 4 > data.Length - offset)
                return result;  // Invalid or incomplete NAL

            // Byte after 4-byte length is the NAL header
            result = (FMMediaNalUnitType)(data[offset + 4] & 0x1F); // NAL type = bits 0-4
            offset += 4;
            length = nalUnitLength;
            return result;
        }

        // AnnexB NAL Unit Types
        public static FMMediaNalUnitType GetNalUnitTypesFromAnnexB(byte[] data, int inOffset, out int offset, out int length, int startCodeLength = 4)
        {

            offset = inOffset;
            length = 0;
            FMMediaNalUnitType result = FMMediaNalUnitType.Unspecified;

            if (data == null || data.Length - offset < startCodeLength + 1)
                return result;

            // Skip the start code
            while (offset <= data.Length - startCodeLength - 1)
            {
                if (data[offset] == 0x00 && data[offset + 1] == 0x00 &&
                    data[offset + 2] == 0x00 && data[offset + 3] == 0x01)
                {
                    offset += startCodeLength;
                    break;
                }
                // A 3-byte start code (0x000001) is found as well.
                if (data[offset] == 0x00 && data[offset + 1] == 0x00 && data[offset + 2] == 0x01)
                {
                    offset += 3;
                    break;
                }
                offset++;
            }

            if (offset >= data.Length)
                return result;

            // Read the NAL header
            result = (FMMediaNalUnitType)(data[offset] & 0x1F); // NAL type = bits 0–4


            int end = offset + 1;

            while (end <= data.Length - 4)
            {
                // Look for 0x00000001 or 0x000001
                if (data[end] == 0x00 && data[end + 1] == 0x00 &&
                    ((data[end + 2] == 0x00 && data[end + 3] == 0x01) || (data[end + 2] == 0x01)))
                {
                    break; // Found next start code
                }
                end++;
            }
            // No later start code: the unit runs to the end of the data
            if (end > data.Length - 4) end = data.Length;

            length = end - offset;

            return result;
        }

        public static int CountSliceNALUs(byte[] h264Data)
        {
            int sliceCount = 0;
            int i = 0;

            while (i < h264Data.Length - 4)
            {
                int startCodeLen = 0;

                if (h264Data[i] == 0x00 && h264Data[i + 1] == 0x00)
                {
                    if (h264Data[i + 2] == 0x01)
                    {
                        startCodeLen = 3;
                    }
                    else if (h264Data[i + 2] == 0x00 && h264Data[i + 3] == 0x01)
                    {
                        startCodeLen = 4;
                    }
                }

                if (startCodeLen > 0)
                {
                    int nalHeaderIndex = i + startCodeLen;
                    if (nalHeaderIndex >= h264Data.Length)
                        break;
                    int nalType = h264Data[nalHeaderIndex] & 0x1F;
                    if (nalType == 1 || nalType == 5)
                    {
                        sliceCount++;
                    }
                    i = nalHeaderIndex; // continue after header
                }
                else
                {
                    i++;
                }

            }
            return sliceCount;
        }
        #endregion Avc1 Format

        #region Native Encoder Decoders

        public static bool GetNativeEncoder_VP8()
        {
            return FMNMedia_NativeEncoder_VP8;
        }

        public static bool GetNativeEncoder_VP9()
        {
            return FMNMedia_NativeEncoder_VP9;
        }

        public static bool GetNativeEncoder_AV1()
        {
            return FMNMedia_NativeEncoder_AV1;
        }

        public static bool GetNativeEncoder_AVC()
        {
            return FMNMedia_NativeEncoder_AVC;
        }

        public static bool GetNativeDecoder_VP8()
        {
            return FMNMedia_NativeDecoder_VP8;
        }

        public static bool GetNativeDecoder_VP9()
        {
            return FMNMedia_NativeDecoder_VP9;
        }

        public static bool GetNativeDecoder_AV1()
        {
            return FMNMedia_NativeDecoder_AV1;
        }

        public static bool GetNativeDecoder_AVC()
        {
            return FMNMedia_NativeDecoder_AVC;
        }

        #endregion Native Encoder Decoders

        public static string GetAllMFCodecs()
        {
            if (string.IsNullOrEmpty(MF_Codecs) == true && MF_RequestingCodecs == false)
            {
                MF_RequestingCodecs = true;
                _ = Task.Run(() =>
                {
                    // The request ends even when the native query throws.
                    try
                    {
                        int bufferSize = 1024 * 8;
                        IntPtr outputPtr = FMCoreTools.FMMarshal.AllocHGlobal(bufferSize);
                        fmcoretoolsmf_getAllCodecs(outputPtr, (nuint)bufferSize);

                        byte[] buffer = FMCoreTools.ConvertToByteArray(outputPtr, bufferSize);
                        string codecs = GetNativeText(buffer);

                        FMCoreTools.FMMarshal.FreeHGlobal(outputPtr);
                        MF_Codecs = codecs;
                    }
                    finally { MF_RequestingCodecs = false; }
                });
            }
            return MF_Codecs;
        }

        public static async Task<string> GetAllMFCodecsAsync()
        {
            // The sync getter starts the request unless one has run or is running; that request
            // is awaited and analyzed here.
            GetAllMFCodecs();
            while (MF_RequestingCodecs == true)
            {
                await FMCoreTools.AsyncTask.Delay(1);
            }
            // analyze
            var lines = MF_Codecs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                string input = line.ToLowerInvariant();
                if (input.Contains("video encoder"))
                {
                    if (input.Contains("vp8") || input.Contains("vp80"))
                    {
                        FMNMedia_NativeEncoder_VP8 = true;
                    }
                    if (input.Contains("vp9") || input.Contains("vp90"))
                    {
                        FMNMedia_NativeEncoder_VP9 = true;
                    }
                    if (input.Contains("av1") || input.Contains("aom"))
                    {
                        FMNMedia_NativeEncoder_AV1 = true;
                    }
                    if (input.Contains("avc") || input.Contains("h264"))
                    {
                        FMNMedia_NativeEncoder_AVC = true;
                    }
                }
                if (input.Contains("video decoder"))
                {
                    if (input.Contains("vp8") || input.Contains("vp80"))
                    {
                        FMNMedia_NativeDecoder_VP8 = true;
                    }
                    if (input.Contains("vp9") || input.Contains("vp90"))
                    {
                        FMNMedia_NativeDecoder_VP9 = true;
                    }
                    if (input.Contains("av1") || input.Contains("aom"))
                    {
                        FMNMedia_NativeDecoder_AV1 = true;
                    }
                    if (input.Contains("avc") || input.Contains("h264"))
                    {
                        FMNMedia_NativeDecoder_AVC = true;
                    }
                }
            }
            return MF_Codecs;
        }

        // The native text ends at its terminator; the bytes after it are not text.
        static string GetNativeText(byte[] buffer)
        {
            int end = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
        }

        // Sync Function
        public static string GetMediaCodecListMFT(FMMediaCore.FMMFT_ENUM_Category mftCategory, int mftFlag)
        {
            int bufferSize = 1024 * 8;
            IntPtr outputPtr = FMCoreTools.FMMarshal.AllocHGlobal(bufferSize);
            fmcoretoolsmf_getCodecs((int)mftCategory, mftFlag, outputPtr);

            byte[] buffer = FMCoreTools.ConvertToByteArray(outputPtr, bufferSize);
            string result = GetNativeText(buffer);

            Marshal.Copy(new byte[bufferSize], 0, outputPtr, bufferSize); // optional: clear old data
            Marshal.WriteByte(outputPtr, bufferSize - 1, 0); // ensure null terminator
            FMCoreTools.FMMarshal.FreeHGlobal(outputPtr);
            outputPtr = IntPtr.Zero;
            return result;
        }

        // -------- VIDEO ENCODER [MFT] --------
        public static string GetVideoEncoderCodecListMFT(bool requireHardware)
        {
            if (requireHardware)
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_VIDEO_ENCODER, (int)(FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE));
            else
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_VIDEO_ENCODER, (int)(
                    FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_ASYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE
                    ));
        }

        // -------- VIDEO DECODER [MFT] --------
        public static string GetVideoDecoderCodecListMFT(bool requireHardware)
        {
            if (requireHardware)
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_VIDEO_DECODER, (int)(FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE));
            else
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_VIDEO_DECODER, (int)(
                    FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_ASYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE
                    ));
        }

        // -------- AUDIO ENCODER [MFT] --------
        public static string GetAudioEncoderCodecListMFT(bool requireHardware)
        {
            if (requireHardware)
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_AUDIO_ENCODER, (int)(FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE));
            else
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_AUDIO_ENCODER, (int)(
                    FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_ASYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE
                    ));
        }

        // -------- AUDIO DECODER [MFT] --------
        public static string GetAudioDecoderCodecListMFT(bool requireHardware)
        {
            if (requireHardware)
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_AUDIO_DECODER, (int)(FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE));
            else
                return GetMediaCodecListMFT(FMMFT_ENUM_Category.MFT_CATEGORY_AUDIO_DECODER, (int)(
                    FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_ASYNCMFT | FMMFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE
                    ));
        }

        // -------- MEDIA CODEC LIST --------
        public static string GetMediaCodecList()
        {
            return GetMediaCodecListViaJNI();
        }

#if UNITY_ANDROID && !UNITY_EDITOR
        public static string GetMediaCodecListViaJNI()
        {
            var codecList = new StringBuilder();

            try
            {
                using (var mediaCodecListClass = new AndroidJavaObject("android.media.MediaCodecList", 1 /* REGULAR_CODECS */))
                {
                    var codecInfos = mediaCodecListClass.Call<AndroidJavaObject[]>("getCodecInfos");
                    foreach (var codecInfo in codecInfos)
                    {
                        string codecName = codecInfo.Call<string>("getName");
                        bool isEncoder = codecInfo.Call<bool>("isEncoder");
                        bool isSoftwareOnly = codecInfo.Call<bool>("isSoftwareOnly");
                        bool isHardwareAccelerated = codecInfo.Call<bool>("isHardwareAccelerated");
                        // Only show codecs containing these names
                        if (codecName.Contains("avc") || codecName.Contains("264") ||
                            codecName.Contains("vp") || codecName.Contains("av") ||
                            codecName.Contains("audio") || codecName.Contains("aac") || codecName.Contains("mp4") || codecName.Contains("latm"))
                        {
                            codecList.Append(codecName);
                            if (isSoftwareOnly)
                            {
                                codecList.Append(" | Software");
                            }
                            else if (isHardwareAccelerated)
                            {
                                codecList.Append(" | Hardware");
                            }
                            else if (codecName.ToLower().Contains("google") || codecName.ToLower().Contains("sw"))
                            {
                                codecList.Append(" | Software(?)");
                            }
                            else
                            {
                                codecList.Append(" | Unknown");
                            }
                            codecList.Append("\n");
                        }
                        codecInfo.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                codecList.Append("Error: ").Append(ex.Message);
            }

            return codecList.ToString();
        }
#else
        public static string GetMediaCodecListViaJNI() { return string.Empty; }
#endif
    }
}
