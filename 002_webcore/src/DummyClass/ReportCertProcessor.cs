/*
 * Implements IReportCertProcessor without touching any certificate data: every method hands back
 * its input, or a new result object built from it, as an already completed task. The certs and
 * epInfo lists, error builders, cancellation tokens and convertToPdf flags are accepted to satisfy
 * the interface but never read. As a result nothing is stamped, converted or cancelled, and error
 * is never appended to.
 */
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Report;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.DummyClass
{
    public class ReportCertProcessor : IReportCertProcessor
    {
        #region Добавление сведений об ЭП в формат отчета
        /// <summary>
        /// Wraps the file string unchanged together with the literal "ext"; that literal is fixed
        /// rather than taken from the file name.
        /// </summary>
        public Task<ResultReportFormatDto> AddCertInfo(string file,
            List<CertInfo> certs,
            StringBuilder error,
            CancellationToken cancellationToken = default,
            bool convertToPdf = true)
        {
            return Task.FromResult(new ResultReportFormatDto(file, "ext"));

        }

        /// <summary>
        /// fileNameOrExtension is ignored; the result is built from fileBytes and the same fixed
        /// "ext" literal.
        /// </summary>
        public Task<ResultReportFormatDto> AddCertInfo(byte[] fileBytes,
            string fileNameOrExtension,
            List<CertInfo> certs,
            StringBuilder error,
            CancellationToken cancellationToken = default,
            bool convertToPdf = true)
        {
            return Task.FromResult(new ResultReportFormatDto(fileBytes, "ext"));
        }
        #endregion



        #region Добавление сведений об ЭП в формат отчета (async)
        /// <summary>
        /// Returns fileName itself, so callers get back exactly the path they passed in.
        /// </summary>
        public Task<string> AddCert(string fileName,
            List<CertInfo> epInfo,
            CancellationToken cancellationToken = default,
            bool convertToPdf = true)
        {
            return Task.FromResult(fileName);
        }

        public Task<ResultReportFormatDto> AddCert(byte[] fileBytes,
            string ext,
            List<CertInfo> epInfo,
            CancellationToken cancellationToken = default,
            bool convertToPdf = true)
        {
            return Task.FromResult(new ResultReportFormatDto(fileBytes, "ext"));

        }

        /// <summary>
        /// This method is not async, so a null certFileInfo throws NullReferenceException at the
        /// call itself rather than producing a faulted task.
        /// </summary>
        public Task<ResultReportFormatDto> AddCertInfoAsync(CertFileInfo certFileInfo, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new ResultReportFormatDto(certFileInfo.File, "NotSet"));
        }
        #endregion


        #region Парсинг данных сертификата и объединение результата генерации отметки ЭП


        /// <summary>
        /// Returns a fresh, empty CertCellPictureDto; gerbs and gerbImageCache are neither read nor
        /// filled.
        /// </summary>
        public CertCellPictureDto ParseExcelEP(string certString,
            DataSet gerbs,
            bool showDateInStamp,
            bool showStateInStamp,
            Dictionary<string, object> gerbImageCache)
        {
            return new CertCellPictureDto();
        }

        /// <summary>
        /// Returns rtfText unchanged, so the text carries no added stamp.
        /// </summary>
        public string ParseRtfEP(string rtfText,
            DataSet gerbs,
            bool showDateInStamp,
            bool showStateInStamp,
            Dictionary<string, object> gerbImageCache)
        {
            return rtfText;
        }
        #endregion
    }

    }
