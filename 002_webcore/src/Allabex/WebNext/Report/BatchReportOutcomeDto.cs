/*
 * Carries the result of a batch report run: optional signing settings, an HTML result and a list
 * of per-report argument objects. All members are plain settable values with no logic.
 */
using Allabex.Core.DomainObjects;
using System;
using System.Collections.Generic;
using Allabex.Core.DomainObjects.ReportManager;

namespace Allabex.WebNext.Report
{
    public class BatchReportOutcomeDto
    {
        public PrimarySignParamsDto SignParams { get; set; }
        public Allabex.Core.DomainObjects.HtmlResult HtmlResult { get; set; }
        public List<Allabex.Core.DomainObjects.ReportManager.PrimaryServiceReportArguments> FileInfo { get; set; }
    }
    
    public class PrimarySignParamsDto
    {
        public System.Nullable<Boolean> IsSign;
        public string CertSN;
    }

}
