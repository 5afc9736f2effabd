namespace Allabex.Core
{
    /// <summary>
    /// Приложение, от имени которого открывается подключение (передаётся серверу в имени приложения).
    /// </summary>
    public enum ApplicationType
    {
        /// <summary>Веб-клиент.</summary>
        Web,
        /// <summary>Построение и печать отчётов.</summary>
        Dx
    }
}
