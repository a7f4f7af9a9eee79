using UnityEngine;
using UnityEngine.Events;
using static EvnoTro.FMMedia.FMVPXCore;
using static EvnoTro.FMCoreTools;

#if UNITY_EDITOR
using UnityEditor;
#endif

#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Networking;
#endif

namespace EvnoTro.FMMedia
{
    /// <summary>Android native VP8/VP9 encoder/decoder by Android MediaCodec.</summary>
    public class FMVPXCorePlatformAndroidMC
    {
    }

}
