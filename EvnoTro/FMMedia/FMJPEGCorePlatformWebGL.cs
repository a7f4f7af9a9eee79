/*
 * Declares FMJPEGCorePlatformWebGL as an empty public class with no members or state.
 */
using System.Collections.Concurrent;
using UnityEngine;


namespace EvnoTro.FMMedia
{
    public class FMJPEGCorePlatformWebGL
    {
    }
}
