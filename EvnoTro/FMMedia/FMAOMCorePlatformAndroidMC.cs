/*
 * Declares an empty public class with no members, state or behaviour.
 */
namespace EvnoTro.FMMedia
{
    public class FMAOMCorePlatformAndroidMC
    {
    }
}
