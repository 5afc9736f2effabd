using System.Text.RegularExpressions;

namespace Allabex.Core.DomainObjects.SqlBuilder
{
    /// <summary>
    /// Подготовка текста макросов.
    /// </summary>
    public static class MacroUtils
    {
        private static readonly Regex m_declaration = new Regex(@"^\s*<\?xml[^>]*\?>", RegexOptions.Compiled);

        /// <summary>
        /// Убирает из текста макроса объявление XML (его кодировка относится к файлу, а не к строке)
        /// и окружающие пробелы.
        /// </summary>
        public static string PrepareMacroDeclaration(string macro)
        {
            if (macro == null)
            {
                return null;
            }

            return m_declaration.Replace(macro, string.Empty).Trim();
        }
    }
}
