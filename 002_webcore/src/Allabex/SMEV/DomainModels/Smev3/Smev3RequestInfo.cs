using System;
using Allabex.Core.DomainObjects;

namespace Allabex.SMEV.DomainModels.Smev3
{
    /// <summary>
    /// Запрос СМЭВ 3 документа и ответ на него, с протоколом для показа.
    /// </summary>
    public class Smev3RequestInfo
    {
        /// <summary>
        /// Ссылка документа.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Идентификатор запроса.
        /// </summary>
        public Guid MessageId { get; set; }

        /// <summary>
        /// Состояние ответа на запрос.
        /// </summary>
        public string ResponseStatus { get; set; }

        /// <summary>
        /// Ответ (XML); null, пока его нет.
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// Протокол запроса в HTML.
        /// </summary>
        public HtmlResult HtmlProtocol { get; set; }
    }
}
