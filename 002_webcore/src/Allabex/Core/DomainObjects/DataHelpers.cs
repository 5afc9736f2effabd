namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Вспомогательные методы для данных и отчётов.
    /// </summary>
    public static partial class DataHelpers
    {
        /// <summary>
        /// Оформление HTML-протоколов.
        /// </summary>
        public static partial class HtmlReportHelper
        {
            /// <summary>
            /// Оборачивает тело протокола в HTML-документ: начало документа с заголовком (если он
            /// задан) перед телом, конец документа — в подвал.
            /// </summary>
            public static void AddDefaultHeaderFooter(string header, HtmlResult htmlResult)
            {
                var title = string.IsNullOrEmpty(header) ? string.Empty : "<H3>" + header + "</H3>";
                htmlResult.HtmlBody = "<HTML><HEAD><META CHARSET=\"utf-8\"></HEAD><BODY>" + title + htmlResult.HtmlBody;
                htmlResult.HtmlFooter = "</BODY></HTML>";
            }
        }
    }
}
