/*
 * Implements IReportConverter without doing any conversion. Page counts are always zero,
 * string-based conversions return the source file name, byte conversions return the input array,
 * and stream or file-to-file conversions report success with true. No file is created, read or
 * deleted, even when deleteOriginalFile is true, and no stream passed in is written to. Every
 * result is an already completed task, so cancellation tokens have no effect.
 */
using Allabex.Core.DomainObjects;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.DummyClass
{
    public class ReportConverter : IReportConverter
    {

        #region PDF
        /// <summary>
        /// Returns 0 for any name, including a file that does not exist, so a caller looping over
        /// pages performs no iterations.
        /// </summary>
        public int GetPdfDocumentPagesCount(string fileName)
        {
            return 0;
        }

        public int GetPdfDocumentPagesCount(byte[] pdfBytes)
        {
            return 0;
        }
        #endregion

        public Task<string> ConvertToPdfAsync(string fileName, bool deleteOriginalFile = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(fileName);
        }

        /// <summary>
        /// pdfFileName and pdfMemoryStream are ignored: the stream is left as given, and the
        /// returned name is the source name rather than pdfFileName.
        /// </summary>
        public Task<string> ConvertToPdfAsync(string fileName, string pdfFileName = null, MemoryStream pdfMemoryStream = null, bool deleteOriginalFile = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(fileName);
        }

        #region Конвертация Excel документа

        public Task<string> ConvertExcelToPdfAsync(string fileName, string pdfFileName = null, bool deleteOriginalFile = false,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(fileName);
        }

        public Task<string> ConvertExcelToPdfAsync(string fileName, Stream pdfStream, bool deleteOriginalFile = false,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(fileName);
        }

        /// <summary>
        /// Returns the Excel bytes themselves, so the result holds the original workbook content,
        /// not PDF data.
        /// </summary>
        public Task<byte[]> ConvertExcelToPdfAsync(byte[] excelBytes, ExcelDocumentFormat format, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(excelBytes);
        }

        /// <summary>
        /// Reports true without writing anything to pdfFileName or reading excelStream.
        /// </summary>
        public Task<bool> ConvertExcelToPdfAsync(Stream excelStream, ExcelDocumentFormat format, string pdfFileName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }
        #endregion

        #region Конвертация Word документа

        /// <summary>
        /// The return type is plain Task, so the Task&lt;string&gt; built here is seen only as a
        /// completed task and awaiting it yields no value; pdfStream receives nothing.
        /// </summary>
        public Task ConvertWordToPdfAsync(string fileName, Stream pdfStream, bool deleteOriginalFile = false,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(fileName);
        }

        public Task<byte[]> ConvertWordToPdfAsync(byte[] wordBytes, WordDocumentFormat format, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(wordBytes);
        }

        /// <summary>
        /// Follows the same pattern, wrapping wordStream as a completed task; the stream is neither
        /// read nor repositioned, and pdfFileName is not created.
        /// </summary>
        public Task ConvertWordToPdfAsync(Stream wordStream, WordDocumentFormat format, string pdfFileName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(wordStream);
        }

        #endregion

        #region Конвертация Excel документа в HTML формат

        /// <summary>
        /// All four HTML overloads return true without creating htmlFileName, and sheetIndex is
        /// ignored, so any index, even one out of range, reports success.
        /// </summary>
        public Task<bool> ConvertExcelToHtmlAsync(Stream excelStream, ExcelDocumentFormat format, string htmlFileName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }

        public Task<bool> ConvertExcelToHtmlAsync(Stream excelStream, ExcelDocumentFormat format, string htmlFileName, int sheetIndex, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }

        public Task<bool> ConvertExcelToHtmlAsync(string excelFileName, string htmlFileName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }

        public Task<bool> ConvertExcelToHtmlAsync(string excelFileName, string htmlFileName, int sheetIndex, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }


        #endregion
    }
}
