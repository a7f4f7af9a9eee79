using UnityEngine;
using UnityEngine.Events;
using static EvnoTro.FMMedia.FMVPXCore;
using static EvnoTro.FMCoreTools;

#if UNITY_EDITOR
using UnityEditor;
#endif

#if UNITY_WEBGL && !UNITY_EDITOR
using UnityEngine.Networking;
#endif

namespace EvnoTro.FMMedia
{
    /// <summary>WebGL VP8/VP9 encoder/decoder in MT Emscripten(WebAssembly) module.</summary>
    public class FMVPXCorePlatformWebGL
    {
    }
}
