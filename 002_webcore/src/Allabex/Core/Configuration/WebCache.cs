namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Тип сервера sql-кэша приложения (настройка SqlCache).
    /// </summary>
    public enum WebCache
    {
        /// <summary>
        /// Microsoft SQL Server.
        /// </summary>
        SqlServer = 0,

        /// <summary>
        /// PostgreSQL.
        /// </summary>
        PostgreSql = 1
    }
}
