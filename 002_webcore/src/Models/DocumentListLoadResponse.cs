/*
 * Two response shapes for loading documents: both carry a success flag and error info, the list
 * adds a total, summary values and dictionary rows, the tree untyped rows.
 */
using System.Collections.Generic;

namespace web_core.Models
{
    public class DocumentListLoadResponse
    {
        public bool success { get; set; }
        public ErrorInfo errorInfo { get; set; }
        public long total { get; set; }
        public Dictionary<string, object> summaryData { get; set; }
        public List<Dictionary<string, object>> rows { get; set; }
    }

    public class DocumentTreeLoadResponse
    {
        public bool success { get; set; }
        public ErrorInfo errorInfo { get; set; }
        public List<object> rows { get; set; }
    }
}
