using System;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Аргументы вызова адаптера: подключение, позиционные параметры операции, условная загрузка
    /// и режим лицензирования вызова.
    /// </summary>
    public class CommandArguments
    {
        /// <summary>
        /// Аргументы для подключения источника данных; режим лицензирования — режим приложения.
        /// </summary>
        public CommandArguments(DataSource dataSource)
            : this(dataSource?.Connection, null)
        {
        }

        /// <summary>
        /// Аргументы для подключения; режим лицензирования — режим приложения.
        /// </summary>
        public CommandArguments(ConnectionSettings connectionSettings)
            : this(connectionSettings, null)
        {
        }

        /// <summary>
        /// Аргументы для подключения с указанным режимом лицензирования; null — режим приложения
        /// (<see cref="ApplicationContext.LicensingMode"/>), а без контекста приложения —
        /// <see cref="Data.LicensingMode.DEFAULT"/>.
        /// </summary>
        public CommandArguments(ConnectionSettings connectionSettings, LicensingMode? licensingMode)
        {
            ConnectionSettings = connectionSettings ?? throw new ArgumentNullException(nameof(connectionSettings));
            LicensingMode = licensingMode ?? ApplicationContext.Current?.LicensingMode ?? LicensingMode.DEFAULT;
        }

        /// <summary>
        /// Параметры подключения, через которые выполняется вызов.
        /// </summary>
        public ConnectionSettings ConnectionSettings { get; }

        /// <summary>
        /// Позиционные параметры операции.
        /// </summary>
        public object[] Arguments { get; set; }

        /// <summary>
        /// Загружать объект, только если он изменён позже <see cref="ModificationTime"/>.
        /// </summary>
        public bool NeedVerification { get; set; }

        /// <summary>
        /// Время изменения объекта, уже имеющегося у клиента.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Режим лицензирования вызова.
        /// </summary>
        public LicensingMode LicensingMode { get; set; }

        /// <summary>
        /// Отключает проверку лицензии для этого вызова.
        /// </summary>
        public void DisableLicensing()
        {
            LicensingMode = LicensingMode.None;
        }
    }
}
