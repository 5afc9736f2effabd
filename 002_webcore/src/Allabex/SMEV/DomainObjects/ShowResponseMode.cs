namespace Allabex.SMEV.DomainObjects
{
    /// <summary>
    /// Что показывать по ответам СМЭВ 3 на запросы документа.
    /// </summary>
    public enum ShowResponseMode
    {
        /// <summary>
        /// Основной запрос документа: последний отправленный запрос и ответ на него.
        /// </summary>
        baseNdx
    }
}
