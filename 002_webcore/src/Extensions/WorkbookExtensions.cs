/*
 * Turns a filled spreadsheet workbook into one PrimaryServiceReportArguments per named output
 * file. GetBookSplitInfo reads the book's parameter string and fills cbcrDict. The report model
 * then parses that string and splits the book into files. A PrintResultData built from the parsed
 * parameters is turned into arguments for each file.
 */
using DevExpress.Spreadsheet;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.ReportManager;
using Allabex.Core.ReportGenerator;
using Allabex.Core.ReportGenerator.Models;
using Allabex.Reports.DomainModels;
using Allabex.Reports.Infrastructure.Business.Renderers;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Allabex.DXCellConvert.Helper;

namespace web_core.Extensions
{
    public static class WorkbookExtensions
    {
        public static async Task<List<PrimaryServiceReportArguments>> GetPrimaryServiceReportArguments(this IWorkbook workbook, ReportEditModelDX reportEditModel)
        {
            var listArch = new List<PrimaryServiceReportArguments>();
            var cbcrDict = new Dictionary<string, Dictionary<string, object>>();
            var reportBaseParams = "";
            reportBaseParams = GetBookSplitInfo(workbook, reportBaseParams, cbcrDict);
            ShortPrimaryServiceReportArguments arch = reportEditModel.GetReportBaseParams(reportBaseParams);
            // Missing parsed parameters or an empty report code end the call with null rather than
            // an empty list, so callers must check for null.
            if (arch == null || string.IsNullOrEmpty(arch.Code))
            {
                return null;
            }
            var files = reportEditModel.SplitCbcrBook(workbook, cbcrDict, arch.BookNote);
            foreach (var file in files)
            {
                // Files of a report that has a ReportLink get the fixed code
                // FA_REPORT_FROM_BUDGET; the others keep the parsed code.
                file.DocumentCode = arch.ReportLink == null ? arch.Code : "FA_REPORT_FROM_BUDGET";
                file.DocumentName = arch.DocName;
            }
            var resData = new PrintResultData
            {
                InputParams = new ReportTaskParameters
                {
                    DocLink = arch.DocLink, DocumentCode = arch.Code, OriginalCode = arch.OriginalCode,
                    ObjectCode = arch.ObjectCode, VariantLink = arch.VariantLink, ReportCode = arch.ReportCode,
                    SvodReportLink = arch.SvodReportLink, VariantName = arch.VariantName,
                    DocumentName = arch.DocName, RealDocumentName = arch.DocName, ReportLink = arch.ReportLink,
                    DateInfo = arch.DateInfo
                },
                OutputParams = new PrintResultOutputParams
                {
                    ResultFilesForSave = files
                }
            };
            // The note is passed on in the output parameters only when it is present.
            if (!string.IsNullOrEmpty(arch.Note))
            {
                resData.OutputParams.Notes = new List<string>() { arch.Note };
            }
            foreach (var file in resData.OutputParams.ResultFilesForSave)
            {
                // Files without a name are skipped, so the result can hold fewer entries than
                // there are files, or none.
                if (string.IsNullOrEmpty(file.FileName))
                {
                    continue;
                }
                // Base arguments come from the whole result data, and the following lines then set
                // this file's transfer, correction fields and note.
                var primArch =
                    ReportManagerModel.FillPrimaryServiceReportArguments(resData, out ShortPrimaryServiceReportArguments _);
                if (!string.IsNullOrEmpty(file.FileName))
                {
                    primArch.FileTransfer = new FileTransfer(file.FileName);
                    primArch.CorrFields = file.CorrBcorrFields;
                    primArch.Note += file.Note;
                    if (primArch.CorrFields != null && primArch.CorrFields.Count > 0)
                    {
                        // The first value under link1 in the correction fields overrides the
                        // document link; for example, link1 = [42] sets DocLink to "42".
                        if (primArch.CorrFields.ContainsKey("link1") && primArch.CorrFields["link1"].Count > 0)
                        {
                            primArch.DocLink = primArch.CorrFields["link1"][0].ToString();
                        }
                    }
                    // Without a variant name, the file name is used, so every entry gets a label.
                    if (string.IsNullOrEmpty(primArch.VariantName))
                    {
                        primArch.VariantName = primArch.FileTransfer.FileName;
                    }
                    listArch.Add(primArch);
                }
            }
            return listArch;
        }
    }
}
