/*
 * GZip-compresses and decompresses whole byte arrays in memory.
 */
using System.IO;
using System.IO.Compression;

namespace Ixvino.IMR
{
    /// <summary>
    /// 压缩帮助类（GZip）
    /// </summary>
    public static class ZipHelper
    {
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so its final block and footer
                // reach the MemoryStream; ToArray still works on the closed stream.
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                // Disposing the GZip stream also disposes the wrapped input MemoryStream.
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
