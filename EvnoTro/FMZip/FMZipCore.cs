/*
 * Compresses and decompresses byte arrays in gzip format through a native library called by
 * P/Invoke. Each method copies its managed input into unmanaged memory, allocates an unmanaged
 * output buffer, calls the native function, and copies the reported number of bytes back, freeing
 * both buffers in finally. Decompress checks the header and the size stored in the trailer before
 * allocating anything. On invalid input or failure, both methods return null instead of throwing.
 */
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;


namespace EvnoTro.FMZip
{
    public static class FMZipCore
    {

        /// <summary>
        /// Name of the native library that every DllImport below binds to.
        /// </summary>
        const string libName = "libfmzip";

        //Deflate cannot expand data by more than this ratio
        const long maxDeflateRatio = 1032;

        //Zlib Compressor  and  Uncompressor
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern UIntPtr fmzip_gzip_compressBound(int inputSize);
        /// <summary>
        /// The native functions return sizes as UIntPtr, which the wrappers cast to int.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern UIntPtr fmzip_gzip_compress(IntPtr inputData, int inputSize, IntPtr compressedData, int compressionLevel);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern UIntPtr fmzip_gzip_decompress(IntPtr compressedData, int compressedSize, IntPtr outputData, int outputSize);
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern uint fmzip_gzip_get_uncompressed_size(IntPtr compressedData, int compressedSize);

        /// <summary>
        /// Upper bound on compressed output for an input size, used to size the output buffer
        /// before compressing.
        /// </summary>
        private unsafe static int CompressBound(int inputSize)
        {
            return (int)fmzip_gzip_compressBound(inputSize);
        }

        /// <summary>
        /// Returns null for null or empty input, for a failed call, or when the native side reports
        /// zero bytes written.
        /// </summary>
        public static unsafe byte[] Compress(byte[] input, FMZipCompressionLevel compressionLevel)
        {
            if (input == null || input.Length == 0)
            {
                return null;
            }

            byte[] compressedData = null;
            IntPtr inputData_Ptr = IntPtr.Zero;
            IntPtr compressedData_Ptr = IntPtr.Zero;

            try
            {
                inputData_Ptr = FMCoreTools.ConvertToIntPtr(input);
                // Sized by the native bound, so the compressor always has room even when the data
                // does not shrink.
                compressedData_Ptr = Marshal.AllocHGlobal(CompressBound(input.Length));

                // The compression level enum is passed through as its integer value.
                int compressedSize = (int)fmzip_gzip_compress(inputData_Ptr, input.Length, compressedData_Ptr, (int)compressionLevel);
                if (compressedSize > 0)
                {
                    compressedData = FMCoreTools.ConvertToByteArray(compressedData_Ptr, compressedSize);
                }
            }
            catch (Exception e)
            {
                Debug.Log("compressedSize: failed  | " + e.ToString());
            }
            finally
            {
                if (inputData_Ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputData_Ptr);
                }

                if (compressedData_Ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(compressedData_Ptr);
                }
            }

            return compressedData;
        }

        //A valid gzip header: minimum 10 bytes, starts with 0x1f8b08
        static bool isValidGzipHeader(byte[] data)
        {
            // Fewer than 10 bytes cannot hold a gzip header, so such input is rejected before any
            // other byte is read.
            if (data.Length < 10) { return false; }
            return data[0] == 31 && data[1] == 139 && data[2] == 8;
        }

        //Get uncompressedSize from the gzip trailer (little-endian, last 4 bytes)
        private unsafe static uint GetUncompressedSize(byte[] compressedData)
        {
            // Gzip stores the uncompressed length modulo 2^32 in the final four bytes; this reads
            // it with BitConverter.
            return BitConverter.ToUInt32(compressedData, compressedData.Length - 4);
        }


        /// <summary>
        /// Returns null for empty input, a bad header, an implausible size, or a failed
        /// decompression.
        /// </summary>
        public static unsafe byte[] Decompress(byte[] compressedInput)
        {
            if (compressedInput == null || compressedInput.Length == 0)
            {
                return null;
            }

            if (!isValidGzipHeader(compressedInput))
            {
                return null;
            }

            uint uncompressedSize = GetUncompressedSize(compressedInput);
            // The size must be nonzero, fit in an int, and not exceed 1032 times the compressed
            // length; for example, a 100-byte input may claim at most 103,200 bytes.
            if (uncompressedSize == 0 || uncompressedSize > int.MaxValue || uncompressedSize > (long)compressedInput.Length * maxDeflateRatio)
            {
                return null;
            }

            byte[] uncompressedData = null;
            IntPtr compressedData_Ptr = IntPtr.Zero;
            IntPtr uncompressedData_Ptr = IntPtr.Zero;

            try
            {
                compressedData_Ptr = FMCoreTools.ConvertToIntPtr(compressedInput);

                // The output buffer is exactly the claimed size, which the checks above have
                // already bounded.
                uncompressedData_Ptr = Marshal.AllocHGlobal((int)uncompressedSize);

                // The native call gets the buffer size so that it cannot write past the
                // allocation.
                int outputSize = (int)fmzip_gzip_decompress(compressedData_Ptr, compressedInput.Length, uncompressedData_Ptr, (int)uncompressedSize);

                // Only the bytes actually produced are copied, which can be fewer than the size in
                // the trailer.
                if (outputSize > 0)
                {
                    uncompressedData = FMCoreTools.ConvertToByteArray(uncompressedData_Ptr, outputSize);
                }
            }
            catch (Exception e)
            {
                Debug.Log("uncompressedSize: failed " + e.ToString());
            }
            finally
            {
                if (compressedData_Ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(compressedData_Ptr);
                }

                if (uncompressedData_Ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(uncompressedData_Ptr);
                }
            }

            return uncompressedData;
        }
    }

}
