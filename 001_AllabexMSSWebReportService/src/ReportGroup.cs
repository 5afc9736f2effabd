/*
 * A named report group with its period and its reports keyed by string, each report holding a type
 * and name; both start non-null.
 */
using System;
using System.Collections.Generic;

namespace Allabex.MSS.Web.ReportService
{
    public class ReportGroup
    {
        public string name;
        public Period period;
        public Dictionary<string, ReportGroupItem> reports { get; set; }
        public ReportGroup()
        {
            period = new Period();
            reports = new Dictionary<string, ReportGroupItem>();
        }
    }
    
    [Serializable]
    public class ReportGroupItem
    {
        public string type { get; set; }
        public string name { get; set; }
    }
}
