using Microsoft.AspNetCore.StaticFiles;

namespace Allabex.Core.Web
{
    /// <summary>
    /// Типы содержимого (MIME) по расширению файла.
    /// </summary>
    public static class MimeTypes
    {
        /// <summary>
        /// Тип для неизвестного расширения.
        /// </summary>
        public const string DEFAULT_MIME_TYPE = "application/octet-stream";

        private static readonly FileExtensionContentTypeProvider m_provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// Тип содержимого по расширению, с точкой или без ("pdf", ".pdf"); для неизвестного —
        /// application/octet-stream.
        /// </summary>
        public static string GetMimeType2(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return DEFAULT_MIME_TYPE;
            }

            var name = "file" + (extension.StartsWith(".") ? extension : "." + extension);
            return m_provider.TryGetContentType(name, out var contentType) ? contentType : DEFAULT_MIME_TYPE;
        }
    }
}
