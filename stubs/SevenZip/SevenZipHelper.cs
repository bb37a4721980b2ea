// Stand-in for the LZMA SDK's SevenZipHelper, which no registry serves: the unpacking is handed on to
// SharpCompress's LzmaStream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        /// <summary>
        /// Unpacks the .lzma format: 5 property bytes, the unpacked size in 8 bytes (-1 when unknown,
        /// the stream then ends with its end marker), the stream.
        /// </summary>
        public static byte[] Decompress(byte[] inputBytes)
        {
            byte[] properties = new byte[5];
            Array.Copy(inputBytes, properties, 5);
            long outSize = BitConverter.ToInt64(inputBytes, 5);

            var input = new MemoryStream(inputBytes, 13, inputBytes.Length - 13);
            var output = new MemoryStream();
            using (var stream = new LzmaStream(properties, input, input.Length, outSize))
            {
                stream.CopyTo(output);
            }
            return output.ToArray();
        }
    }
}
