/*
 * Declares FMJPEGCorePlatformApple as an empty public class with no members or state.
 */
using UnityEngine;

namespace EvnoTro.FMMedia
{
    public class FMJPEGCorePlatformApple
    {

    }
}
