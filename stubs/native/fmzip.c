/*
 * Stand-in for the maker's libfmzip (not the maker's code): the gzip functions that FMZipCore
 * calls, done by zlib. A result that would not fit the caller's buffer gives 0.
 */
#include <stddef.h>
#include <string.h>
#include <zlib.h>

/* Gzip wraps deflate in a 10-byte header and an 8-byte trailer; compressBound counts a 6-byte
 * zlib wrapper, so 12 more bytes cover the difference. */
size_t fmzip_gzip_compressBound(int inputSize)
{
    return compressBound((uLong)inputSize) + 12;
}

/* One gzip member of the input at the level asked (Z_DEFAULT_COMPRESSION included). */
size_t fmzip_gzip_compress(const unsigned char *input, int inputSize, unsigned char *output, int level)
{
    z_stream stream;
    memset(&stream, 0, sizeof(stream));
    if (deflateInit2(&stream, level, Z_DEFLATED, 15 + 16, 8, Z_DEFAULT_STRATEGY) != Z_OK)
        return 0;
    stream.next_in = (Bytef *)input;
    stream.avail_in = (uInt)inputSize;
    stream.next_out = output;
    stream.avail_out = (uInt)fmzip_gzip_compressBound(inputSize);
    int result = deflate(&stream, Z_FINISH);
    size_t written = stream.total_out;
    deflateEnd(&stream);
    return result == Z_STREAM_END ? written : 0;
}

/* Inflates one gzip member into at most outputSize bytes; a damaged member gives 0. */
size_t fmzip_gzip_decompress(const unsigned char *input, int inputSize, unsigned char *output, int outputSize)
{
    z_stream stream;
    memset(&stream, 0, sizeof(stream));
    if (inflateInit2(&stream, 15 + 16) != Z_OK)
        return 0;
    stream.next_in = (Bytef *)input;
    stream.avail_in = (uInt)inputSize;
    stream.next_out = output;
    stream.avail_out = (uInt)outputSize;
    int result = inflate(&stream, Z_FINISH);
    size_t written = stream.total_out;
    inflateEnd(&stream);
    return result == Z_STREAM_END ? written : 0;
}
