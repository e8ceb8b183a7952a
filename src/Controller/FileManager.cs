using System.IO;
using System.IO.Compression;

namespace Shadowsocks.Controller
{
    public static class FileManager
    {
        /// <summary>
        /// Writes the gunzipped bytes to the file, replacing what it held.
        /// </summary>
        public static void UncompressFile(string fileName, byte[] content)
        {
            using (GZipStream input = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
            using (FileStream output = File.Create(fileName))
            {
                input.CopyTo(output);
            }
        }
    }
}
