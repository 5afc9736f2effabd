namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Отметка письма.
    /// </summary>
    public enum MailState
    {
        /// <summary>
        /// Обычное письмо.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Важное письмо.
        /// </summary>
        Important = 1
    }

    /// <summary>
    /// Вид письма.
    /// </summary>
    public enum MailType
    {
        /// <summary>
        /// Письмо участника.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Новость для страницы входа.
        /// </summary>
        NEWS = 1
    }
}
