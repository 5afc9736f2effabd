namespace Allabex.Core.Data.SqlTrace
{
    /// <summary>
    /// Режим трассировки SQL подключения: записывать ли его запросы, с возвращёнными данными ли,
    /// показывать ли скрытые (служебные) запросы.
    /// </summary>
    public class SqlSniffMode
    {
        /// <summary>
        /// Трассировка включена: слой данных сообщает о запросах подключения.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Записывать наборы строк, которые вернули запросы.
        /// </summary>
        public bool WithResults { get; set; }

        /// <summary>
        /// Показывать служебные запросы платформы (хранилища сессий и кэша, лицензирование).
        /// </summary>
        public bool ShowHidden { get; set; }
    }
}
