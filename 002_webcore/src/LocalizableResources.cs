/*
 * Holds user-facing message texts; the IP access-denied text takes the client address as format
 * argument {0}.
 */
namespace web_core
{
    /// <summary>
    /// Тексты сообщений для пользователя.
    /// </summary>
    public static class LocalizableResources
    {
        public static string ServiceExtender_ExecuteInternalAsync_Доступ_к_серверу_приложений_с_IP_адреса__0__запрещен => "Доступ к серверу приложений с IP-адреса {0} запрещен";
    }
}
