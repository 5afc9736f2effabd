using System.IO;

namespace Allabex.Core.Streaming
{
    /// <summary>
    /// Расширения потоков.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Читает поток от текущей позиции до конца.
        /// </summary>
        public static byte[] ReadFully(this Stream stream)
        {
            if (stream is MemoryStream memoryStream && memoryStream.Position == 0)
            {
                return memoryStream.ToArray();
            }

            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
