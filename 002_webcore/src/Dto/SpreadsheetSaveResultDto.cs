/*
 * Bundles what a spreadsheet save returns: the HTML result, a message, and the documents that
 * still need signing.
 */
using System.Collections.Generic;
using Allabex.Core.DomainObjects;

namespace web_core.Dto
{
    public class SpreadsheetSaveResultDto
    {
        public HtmlResult               HtmlResult       { get; set; }
        public string                   Message          { get; set; }
        public List<DocumentsForSignDto> DocumentsForSign { get; set; }
    }
}
