using System.Text;

namespace Allabex.Core.DomainObjects
{
    public static partial class DataHelpers
    {
        public static partial class HtmlReportHelper
        {
            /// <summary>
            /// Дописывает конец HTML-документа протокола (пару к началу, которое пишет его заголовок).
            /// </summary>
            public static void GetHtmlCoverEnd(StringBuilder builder)
            {
                builder.Append("</BODY></HTML>");
            }
        }
    }
}
