// Stand-in for DevExpress.Spreadsheet.Workbook / IWorkbook (DevExpress Office File API, which no registry
// serves). Only the members RazorViewRenderer calls: the workbook keeps the loaded file's bytes and
// document properties; no spreadsheet engine reads or renders them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DevExpress.Spreadsheet
{
    public interface IWorkbook : IDisposable
    {
        DocumentProperties DocumentProperties { get; }
    }

    public class Workbook : IWorkbook
    {
        public DocumentProperties DocumentProperties { get; } = new DocumentProperties();

        /// <summary>
        /// The loaded file's contents.
        /// </summary>
        public byte[] Content { get; private set; }

        public async Task<bool> LoadDocumentAsync(string fileName)
        {
            Content = await File.ReadAllBytesAsync(fileName);
            return true;
        }

        public void Dispose()
        {
            Content = null;
        }
    }

    public class DocumentProperties
    {
        public string Description { get; set; }

        public Dictionary<string, object> Custom { get; } = new Dictionary<string, object>();
    }
}
