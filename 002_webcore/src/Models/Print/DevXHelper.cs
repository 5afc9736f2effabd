using System;
using System.IO;
using Allabex.Core.DomainObjects.ReportManager;

namespace web_core.Models.Print
{
    /// <summary>
    /// Вспомогательные методы для книг отчётов, открываемых в редакторах DevExpress.
    /// </summary>
    public static class DevXHelper
    {
        /// <summary>
        /// Книги, которые открывает редактор таблиц (Spreadsheet) или текста (RichEdit).
        /// </summary>
        private static readonly string[] EDITOR_FORMATS = { ".xlsx", ".xls", ".xlt", ".xltx", ".rtf", ".txt", ".doc", ".docx" };

        /// <summary>
        /// Меню клиента для книги: "open" — открыть в редакторе (если формат файла книги ему
        /// подходит), "download" — скачать.
        /// </summary>
        public static string[] GetClientMenu(ReportBook book)
        {
            var extension = Path.GetExtension(book.RealFileName ?? string.Empty).ToLowerInvariant();
            return Array.IndexOf(EDITOR_FORMATS, extension) >= 0 ? new[] { "open", "download" } : new[] { "download" };
        }
    }
}
