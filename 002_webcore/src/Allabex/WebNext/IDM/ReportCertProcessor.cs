/*
 * Implements IReportCertProcessor without adding any certificate data. Every method ignores the
 * certificate lists, flags and image caches, and returns its input file name, bytes or text, or a
 * new empty result. Asynchronous signatures get an already completed task, and the error builders
 * passed in are never written to.
 */
using System.Data;
using System.Text;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Report;

namespace Allabex.WebNext.IDM;

public partial class ReportCertProcessor : IReportCertProcessor
{
    public Task<ResultReportFormatDto> AddCertInfo(string file, List<CertInfo> certs, StringBuilder error,
        CancellationToken cancellationToken = default, bool convertToPdf = true)
    {
        // The second argument is the fixed string "ext", whatever file, name or extension the
        // caller passed. The byte-array overloads do the same.
        return Task.FromResult(new ResultReportFormatDto(file, "ext"));
    }

    public Task<ResultReportFormatDto> AddCertInfo(byte[] fileBytes, string fileNameOrExtension, List<CertInfo> certs,
        StringBuilder error, CancellationToken cancellationToken = default, bool convertToPdf = true)
    {
        return Task.FromResult(new ResultReportFormatDto(fileBytes, "ext"));
    }

    public Task<string> AddCert(string fileName, List<CertInfo> epInfo, CancellationToken cancellationToken = default,
        bool convertToPdf = true)
    {
        return Task.FromResult(fileName);
    }

    public Task<ResultReportFormatDto> AddCert(byte[] fileBytes, string ext, List<CertInfo> epInfo,
        CancellationToken cancellationToken = default, bool convertToPdf = true)
    {
        return Task.FromResult(new ResultReportFormatDto(fileBytes, "ext"));
    }

    public Task<ResultReportFormatDto> AddCertInfoAsync(CertFileInfo certFileInfo,
        CancellationToken cancellationToken = default)
    {
        // This overload reads File from certFileInfo, so a null certFileInfo throws here rather
        // than inside the returned task.
        return Task.FromResult(new ResultReportFormatDto(certFileInfo.File, "NotSet"));
    }

    public CertCellPictureDto ParseExcelEP(string certString, DataSet gerbs, bool showDateInStamp, bool showStateInStamp,
        Dictionary<string, object> gerbImageCache)
    {
        return new CertCellPictureDto();
    }

    public string ParseRtfEP(string rtfText, DataSet gerbs, bool showDateInStamp, bool showStateInStamp,
        Dictionary<string, object> gerbImageCache)
    {
        // Returns the RTF unchanged, so callers get back exactly the text they passed in.
        return rtfText;
    }
}
