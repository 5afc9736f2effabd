/*
 * Builds HTML for the SMEV 3 send protocol: a table with one row per outgoing request and its
 * status. MakeSendProtocol sorts the requests by Link and numbers the rows. It gets each status
 * from GetProtocolErrors, which walks a protocol tree recursively and turns its errors into nested
 * sections. GetSmev3ShowResponseProtocol returns the protocol already stored on the first response
 * record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Allabex.Core.DataHelpers;
using Allabex.Core.DomainObjects;
using Allabex.SMEV.DomainModels.Smev3;
using Allabex.SMEV.DomainModels.Tools;
using Allabex.SMEV.Utils.Extensions;

namespace web_core.SMEV.Models
{
    public static class Smev3
    {
        /// <summary>
        /// Отправка протокола на принятие  
        /// </summary>
        /// <param name="list">список сформированных запросов</param>
        public static HtmlResult MakeSendProtocol(IEnumerable<Smev3OutData> list)
        {
            var build = new StringBuilder();
            build.Append("<DIV>");
            build.Append("<TABLE CLASS=\"GRID_IN\" CELLSPACING=\"1\" CELLPADDING=\"2\">");
            build.Append("<TR CLASS=\"TITLE\" BG=\"SILVER\">" +
                         "<TH NOWRAP=\"\" WIDTH=\"150\">Порядковый номер</TH>" +
                         "<TH NOWRAP=\"\">Идентификатор</TH><TH NOWRAP=\"\">Описание</TH></TR>");
            // Row numbers start at 1 and are assigned after sorting, so a number is the row's
            // place in Link order, not its place in the input.
            var count = 1;
              
            foreach (Smev3OutData data in list.OrderBy(data => data.Link))
            {
                // A request whose protocol tree holds any error shows the nested error HTML in
                // red. Otherwise it shows the green ready-to-send label.
                var status = GetProtocolErrors(data.Protocol, out var htmlProtocol) ? "<font color=#F00000>" + htmlProtocol + "</font>" : @"<font color=#008040>К отправке</font>";
                
                build.Append(@"<TR class=""ODD"">"
                             + "<TD STYLE=\"\">" + string.Format("{0}", count) + "</TD>" +
                             "<TD STYLE=\"\">" + data.Link + "</TD>" +
                             "<TD STYLE=\"\">" + status +
                             "</TD></TR>");

                count++;
            }

            build.Append("</TABLE>");
            build.Append("</DIV>");

            var stringBuilder = new StringBuilder();
            // The footer is built separately by the report helper and returned in HtmlFooter,
            // apart from the table body.
            DataHelpers.HtmlReportHelper.GetHtmlCoverEnd(stringBuilder);

            return new HtmlResult(build.ToString(), 0) { HtmlFooter = stringBuilder.ToString() };
        }

        /// <summary>
        /// Returns true when this protocol or any protocol beneath it has an error. In that case
        /// htmlProtocol holds a section titled with protocol.Title that lists those errors. For
        /// example, a parent with no errors of its own and one child with two errors gives a parent
        /// section whose only list item is the child's section.
        /// </summary>
        private static bool GetProtocolErrors(Protocol protocol, out string htmlProtocol)
        {
            htmlProtocol = null;
            // Copying Errors into a new list means the child sections added below never change
            // protocol.Errors itself.
            var errors = new List<string>(protocol.Errors);

            foreach (var innerProtocol in protocol.InnerProtocols)
            {
                // Children without errors add nothing, so they leave no empty section in the
                // parent.
                if (GetProtocolErrors(innerProtocol, out string error))
                    errors.Add(error);
            }

            if (errors.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("<section><h5>{0}:</h5><ul>", protocol.Title);
                var listItems = errors.Select(error => "<li>" + error + "</li>");
                sb.Append(listItems.Join(string.Empty));
                sb.Append("</ul></section>");
                htmlProtocol = sb.ToString();
            }

            return errors.Count > 0;
        }


        /// <summary>
        /// Получить протокол запроса
        /// </summary>
        public static HtmlResult GetSmev3ShowResponseProtocol(List<Smev3RequestInfo> responseList)
        {
            // Gives null for a null or empty list. Otherwise only the first entry is used.
            if (responseList == null || responseList.Count == 0)
                return null;
            
            return responseList[0].HtmlProtocol;
        }
    }
}
