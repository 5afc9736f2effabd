namespace Allabex.Core
{
    /// <summary>
    /// Контекст веб-приложения. <see cref="Current"/> — тот же объект, что и <see cref="ApplicationContext.Current"/>.
    /// </summary>
    public class WebApplicationContext : ApplicationContext
    {
        public static new WebApplicationContext Current
        {
            get => ApplicationContext.Current as WebApplicationContext;
            set => ApplicationContext.Current = value;
        }

        /// <summary>
        /// Ход задач передаётся клиенту через SignalR, а не опросом.
        /// </summary>
        public bool IsSignalRConnectionType { get; set; } = true;

        /// <summary>
        /// Описание используемого хранилища сессий.
        /// </summary>
        public static string GetCacheInfo(object _)
        {
            var config = Configuration.CustomSettings.Config;
            return config == null ? null : $"{config.SessionStorage} ({config.NoSqlCache})";
        }
    }
}
