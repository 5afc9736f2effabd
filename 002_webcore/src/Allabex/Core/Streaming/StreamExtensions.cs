using System.IO;

namespace Allabex.Core.Streaming
{
    /// <summary>
    /// Работа с потоками.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Читает поток от текущей позиции до конца.
        /// </summary>
        public static byte[] ReadFully(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
