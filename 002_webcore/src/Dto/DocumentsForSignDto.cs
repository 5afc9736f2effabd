/*
 * Builds signing requests from a batch report: each report item becomes one DTO carrying the
 * certificate serial number and the file links of its items, tagged with a fixed object code.
 */
using Allabex.Core.DomainObjects.ReportManager;
using System.Collections.Generic;
using System.Linq;

namespace web_core.Dto
{
    public class DocumentsForSignDto{
        public string ObjectCode => "DOC_REPORT_EDS";

        public string CertSN { get; set; } = "";
        public List<string> Links { get; set; } = new List<string>();

        public DocumentsForSignDto() { }

        public DocumentsForSignDto(BatchPrimaryServiceReportItem batchPrimaryServiceReportItem)
        {
            CertSN = batchPrimaryServiceReportItem.Params?.CertSN ?? "";

            // An item without FileTransfer adds a null link rather than being skipped, and a null
            // Items list gives an empty list.
            Links = batchPrimaryServiceReportItem.Items?
                .Select(args => args.FileTransfer?.Link)
                .ToList() ?? new List<string>();
        }

        public static List<DocumentsForSignDto> GetDocumentsForSign(BatchPrimaryServiceReport batchPrimaryServiceReport)
        {
            List<DocumentsForSignDto> documentsForSign = new List<DocumentsForSignDto>();
            // Nothing is returned unless the report is marked for signing and has at least one
            // item; a null report gives an empty list.
            if(!(batchPrimaryServiceReport?.IsSign == true && batchPrimaryServiceReport?.List?.Count > 0))
                return documentsForSign;

            documentsForSign.AddRange(batchPrimaryServiceReport.List.Select(item => new DocumentsForSignDto(item)));

            return documentsForSign;
        }
    }
}
