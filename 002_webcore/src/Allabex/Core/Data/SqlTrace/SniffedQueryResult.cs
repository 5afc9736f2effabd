using System;
using System.Collections.Generic;
using System.Data;
using Allabex.Core.Configuration;
using Allabex.Core.Serialization.Json;
using Newtonsoft.Json;

namespace Allabex.Core.Data.SqlTrace
{
    /// <summary>
    /// Запрос, выполненный слоем данных и записанный трассировкой SQL.
    /// </summary>
    public class SniffedQueryResult
    {
        /// <summary>
        /// Номер запроса в трассировке.
        /// </summary>
        public int QueryNumber { get; set; }

        /// <summary>
        /// Идентификатор клиентского приложения подключения.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Текст команды.
        /// </summary>
        public string CommandText { get; set; }

        /// <summary>
        /// Сообщение ошибки, если команда завершилась ошибкой.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Информационные сообщения сервера.
        /// </summary>
        public string InfoMessages { get; set; }

        /// <summary>
        /// Значения параметров по именам ($1, $2, ...).
        /// </summary>
        public IDictionary<string, object> ParameterValues { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Наборы строк, которые вернула команда (при трассировке с результатами).
        /// </summary>
        [JsonConverter(typeof(JsonDataSetConverter))]
        public DataSet ReturnedDataSet { get; set; }

        /// <summary>
        /// Сервер базы данных.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Начало выполнения (UTC).
        /// </summary>
        public DateTime BeginUtcTime { get; set; }

        /// <summary>
        /// Конец выполнения (UTC); у незавершённого запроса — значение по умолчанию.
        /// </summary>
        public DateTime EndUtcTime { get; set; }

        /// <summary>
        /// Метод, из которого выполнен запрос.
        /// </summary>
        public string CallingMethodName { get; set; }

        /// <summary>
        /// База данных.
        /// </summary>
        public string DataBaseName { get; set; }

        /// <summary>
        /// Пользователь базы данных.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Тип сервера базы данных.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// Служебный запрос платформы (показывается только при <see cref="SqlSniffMode.ShowHidden"/>).
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Поверхностная копия записи.
        /// </summary>
        public SniffedQueryResult Copy()
        {
            return (SniffedQueryResult)MemberwiseClone();
        }
    }
}
