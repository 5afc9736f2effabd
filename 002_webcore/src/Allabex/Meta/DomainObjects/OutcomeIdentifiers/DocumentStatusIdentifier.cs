using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор истории состояний документов объекта.
    /// </summary>
    public class DocumentStatusIdentifier : DocumentIdentifier
    {
        public DocumentStatusIdentifier()
        {
        }

        /// <summary>
        /// История документов объекта <paramref name="objectCode"/>; <paramref name="statusCode"/> — только переходы в это
        /// состояние, пустой — все.
        /// </summary>
        public DocumentStatusIdentifier(string objectCode, string statusCode)
            : base(objectCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Код состояния, переходы в которое показываются; пустой — все.
        /// </summary>
        public string StatusCode { get; set; }

        /// <summary>
        /// Ссылки документов; null — все документы объекта.
        /// </summary>
        public List<string> Links { get; set; }
    }
}
