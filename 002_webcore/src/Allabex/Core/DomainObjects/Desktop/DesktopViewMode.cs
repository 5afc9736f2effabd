namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Вид рабочего стола.
    /// </summary>
    public enum DesktopViewMode
    {
        /// <summary>Рабочий стол пользователя.</summary>
        standard,
        /// <summary>Чужой рабочий стол, открытый по ссылке.</summary>
        Guest,
        /// <summary>Служебный рабочий стол пользователя.</summary>
        Service
    }
}
