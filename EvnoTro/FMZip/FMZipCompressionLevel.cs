/*
 * Zlib-style levels: 0 none, 1 fastest, 9 smallest, and -1 the default.
 */
namespace EvnoTro.FMZip
{
    public enum FMZipCompressionLevel
    {
        Z_NO_COMPRESSION = 0x00,
        Z_BEST_SPEED = 0x01,
        Z_BEST_COMPRESSION = 0x09,
        Z_DEFAULT_COMPRESSION = -1
    }
}
