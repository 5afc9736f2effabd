/*
 * Implements IReportConverter without converting anything. Page counts are always 0, file-name
 * overloads return the name they were given, and byte-array overloads return the input bytes. The
 * stream and HTML overloads report success with true. No file or stream is read, written or
 * deleted, even when deleteOriginalFile is true, and no method checks the cancellation token.
 */
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Report;

namespace Allabex.WebNext.IDM;

public partial class ReportConverter : IReportConverter
{
    /// <summary>
    /// Reports 0 pages without opening the file, for any name, including one that does not exist.
    /// </summary>
    public int GetPdfDocumentPagesCount(string fileName)
    {
        return 0;
    }

    public int GetPdfDocumentPagesCount(byte[] pdfBytes)
    {
        return 0;
    }

    /// <summary>
    /// Returns fileName itself, not a PDF path: a caller passing report.xlsx gets report.xlsx back.
    /// </summary>
    public Task<string> ConvertToPdfAsync(string fileName, bool deleteOriginalFile = false,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(fileName);
    }

    /// <summary>
    /// pdfFileName and pdfMemoryStream are ignored, and nothing is written to the stream.
    /// </summary>
    public Task<string> ConvertToPdfAsync(string fileName, string pdfFileName = null,
        MemoryStream pdfMemoryStream = null, bool deleteOriginalFile = false,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(fileName);
    }

    public Task<string> ConvertExcelToPdfAsync(string fileName, string pdfFileName = null,
        bool deleteOriginalFile = false, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(fileName);
    }

    public Task<string> ConvertExcelToPdfAsync(string fileName, Stream pdfStream, bool deleteOriginalFile = false,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(fileName);
    }

    /// <summary>
    /// Returns the Excel bytes unchanged as the result, whatever format is given.
    /// </summary>
    public Task<byte[]> ConvertExcelToPdfAsync(byte[] excelBytes, ExcelDocumentFormat format,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(excelBytes);
    }

    /// <summary>
    /// Returns true without creating pdfFileName, so true here does not mean the file exists.
    /// </summary>
    public Task<bool> ConvertExcelToPdfAsync(Stream excelStream, ExcelDocumentFormat format, string pdfFileName,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Declared as a plain Task, so callers cannot see the file name placed in the result; awaiting
    /// it simply completes.
    /// </summary>
    public Task ConvertWordToPdfAsync(string fileName, Stream pdfStream, bool deleteOriginalFile = false,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(fileName);
    }

    public Task<byte[]> ConvertWordToPdfAsync(byte[] wordBytes, WordDocumentFormat format,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(wordBytes);
    }

    /// <summary>
    /// Like the overload above, the stream put into the result is not visible to callers, and
    /// pdfFileName is never created.
    /// </summary>
    public Task ConvertWordToPdfAsync(Stream wordStream, WordDocumentFormat format, string pdfFileName,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(wordStream);
    }

    /// <summary>
    /// All four HTML overloads, with or without sheetIndex, return true without writing
    /// htmlFileName.
    /// </summary>
    public Task<bool> ConvertExcelToHtmlAsync(Stream excelStream, ExcelDocumentFormat format, string htmlFileName,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }

    public Task<bool> ConvertExcelToHtmlAsync(Stream excelStream, ExcelDocumentFormat format, string htmlFileName,
        int sheetIndex, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }

    public Task<bool> ConvertExcelToHtmlAsync(string excelFileName, string htmlFileName,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }

    public Task<bool> ConvertExcelToHtmlAsync(string excelFileName, string htmlFileName, int sheetIndex,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }
}
