using Allabex.SMEV.DomainModels.Tools;

namespace Allabex.SMEV.DomainModels.Smev3
{
    /// <summary>
    /// Итог отправки сообщения СМЭВ 3 по документу: ссылка документа, протокол подготовки и отправки и
    /// идентификатор принятого обменом сообщения.
    /// </summary>
    public class Smev3OutData
    {
        /// <summary>
        /// Ссылка документа.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Протокол; без ошибок — сообщение принято к отправке.
        /// </summary>
        public Protocol Protocol { get; set; }

        /// <summary>
        /// Идентификатор сообщения; null, если оно не отправлено.
        /// </summary>
        public System.Guid? MessageId { get; set; }
    }
}
