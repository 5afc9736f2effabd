namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Вложение письма.
    /// </summary>
    public class MailAttachment
    {
        /// <summary>
        /// Идентификатор вложения.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Имя файла.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Размер в байтах.
        /// </summary>
        public long Size { get; set; }
    }
}
