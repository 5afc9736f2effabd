namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Тип сервера базы данных, к которому подключается источник данных.
    /// </summary>
    public enum DataSourceTypes
    {
        /// <summary>
        /// Microsoft SQL Server.
        /// </summary>
        MsSql = 0,

        /// <summary>
        /// PostgreSQL (через Npgsql).
        /// </summary>
        PostgreSQL = 1,

        /// <summary>
        /// Другое написание <see cref="PostgreSQL"/>: то же значение.
        /// </summary>
        PostgresSql = PostgreSQL
    }
}
