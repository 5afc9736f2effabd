using System;
using Newtonsoft.Json;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Источник данных: именованное подключение к базе данных. Хранится в сессии клиента,
    /// поэтому сериализуется.
    /// </summary>
    public class DataSource
    {
        /// <summary>
        /// Для десериализации.
        /// </summary>
        [JsonConstructor]
        private DataSource()
        {
        }

        /// <summary>
        /// Создаёт новый источник данных с указанными параметрами подключения.
        /// </summary>
        public DataSource(ConnectionSettings connection)
        {
            Id = Guid.NewGuid();
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        /// <summary>
        /// Создаёт новый источник данных — копию указанного; параметры подключения копируются,
        /// так что их изменение не затрагивает исходный источник.
        /// </summary>
        public DataSource(DataSource dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException(nameof(dataSource));
            }

            Id = Guid.NewGuid();
            Name = dataSource.Name;
            Connection = dataSource.Connection?.Clone();
        }

        /// <summary>
        /// Идентификатор источника; у каждого созданного источника (и у копии) свой.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Имя источника.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Параметры подключения.
        /// </summary>
        public ConnectionSettings Connection { get; set; }
    }
}
