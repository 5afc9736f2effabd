using System.Data;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Результат операции в виде HTML-протокола: тело, подвал, код результата и данные.
    /// </summary>
    public class HtmlResult
    {
        public HtmlResult()
        {
        }

        public HtmlResult(string htmlBody, int result)
        {
            HtmlBody = htmlBody;
            Result = result;
        }

        public string HtmlBody { get; set; }

        public string HtmlFooter { get; set; }

        public int Result { get; set; }

        /// <summary>
        /// Наборы строк результата.
        /// </summary>
        public DataSet Data { get; set; }
    }
}
