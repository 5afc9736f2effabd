/*
 * Turns objects into compact JSON that omits nulls, gzip-compresses it and Base64-encodes the
 * result, either returning that string or writing it to a file. The reverse methods decode and
 * decompress it, then deserialize it into T. CompressString and DecompressString share one layout:
 * a 4-byte length of the uncompressed UTF-8 text, in BitConverter's machine byte order, followed
 * by the gzip data.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace web_core.Models {

    public static class JsonUtils {

        public static void SerializeCompress(object obj, string fileName) {
            var text = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
            var zippedText = CompressString(text);
            File.WriteAllText(fileName, zippedText);
        }

        public static string SerializeCompress(object obj) {
            var serializedObj = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
            return CompressString(serializedObj);
        }

        public static T DeserializeDecompressFile<T>(string fileName) {
            // Expects the Base64 text produced by the file-writing SerializeCompress overload.
            var compressText = File.ReadAllText(fileName);
            var text = DecompressString(compressText);
            return JsonConvert.DeserializeObject<T>(text);
        }

        public static T DeserializeDecompressString<T>(string str) {
            var text = DecompressString(str);
            return JsonConvert.DeserializeObject<T>(text);
        }

        public static string CompressString(string text) {
            var buffer = Encoding.UTF8.GetBytes(text);            
            var ms = new MemoryStream();
            // leaveOpen is true so ms survives disposal of the zip stream. Disposing it flushes
            // the last gzip block, which is why ms is read only after this block.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true)) {
                zip.Write(buffer, 0, buffer.Length);
            }
            ms.Position = 0;

            var compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            var gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            // For "héllo" the text is 6 UTF-8 bytes, so the first four bytes hold the integer 6
            // ahead of the compressed bytes.
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
           
        }

        /// <summary>
        /// Распаковывает строку
        /// </summary>
        /// <param name="compressedText"> Упакованный текст</param>
        /// <returns> Распакованный текст</returns>
        public static string DecompressString(string compressedText)
        {
            var gzBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                // The prefix sizes the output buffer, so input must carry the CompressString
                // layout in the same byte order.
                var msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);
             
                var buffer = new byte[msgLength];
             
                ms.Position = 0;
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    var read = 0;
                    int count;
                    // Read may return fewer bytes than asked, so it repeats until the buffer is
                    // full or the stream ends. If the stream ends early, the unfilled bytes stay
                    // zero and decode as NUL characters.
                    while (read < buffer.Length && (count = zip.Read(buffer, read, buffer.Length - read)) > 0)
                    {
                        read += count;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }


    }
}
