using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text;
using Allabex.Core.Data.SqlTrace;
using Allabex.Core.DomainModels.Abstract;
using Newtonsoft.Json;

namespace Allabex.Core.DomainModels.SQLAdmin
{
    /// <summary>
    /// Трассировка SQL-запросов приложения: собирает запросы, о которых слой данных сообщает
    /// <see cref="QueryResultSniffer"/>, для клиентского приложения и базы данных идентификатора
    /// (<see cref="SqlTraceIdentifier"/>, задаётся при получении модели).
    /// </summary>
    public class SqlTraceModel : BaseModel
    {
        private int m_nextQueryNumber;

        /// <summary>
        /// Режим трассировки; этот же объект получают подключения трассируемой сессии.
        /// </summary>
        public SqlSniffMode SniffMode { get; } = new SqlSniffMode();

        /// <summary>
        /// Собранные запросы по номерам.
        /// </summary>
        public ConcurrentDictionary<int, SniffedQueryResult> QueryResults { get; set; } = new ConcurrentDictionary<int, SniffedQueryResult>();

        /// <summary>
        /// Включает трассировку.
        /// </summary>
        public void StartTrace()
        {
            SniffMode.Enabled = true;
            QueryResultSniffer.Register(this);
        }

        /// <summary>
        /// Выключает трассировку; несобранные запросы отбрасываются.
        /// </summary>
        public void StopTrace()
        {
            SniffMode.Enabled = false;
            QueryResultSniffer.Unregister(this);
        }

        /// <summary>
        /// Добавляет в <see cref="QueryResults"/> запросы, записанные с прошлого вызова, нумеруя их
        /// по порядку.
        /// </summary>
        public void UpdateTrace()
        {
            foreach (var query in QueryResultSniffer.Take(this))
            {
                query.QueryNumber = m_nextQueryNumber++;
                QueryResults[query.QueryNumber] = query;
            }
        }

        /// <summary>
        /// Записывать ли возвращённые наборы строк.
        /// </summary>
        public void ChangeResultsMode(bool withResults)
        {
            SniffMode.WithResults = withResults;
        }

        /// <summary>
        /// Показывать ли служебные запросы.
        /// </summary>
        public void ChangeHiddenMode(bool showHidden)
        {
            SniffMode.ShowHidden = showHidden;
        }

        /// <summary>
        /// Сохраняет запросы <see cref="QueryResults"/> в файл трассировки (JSON).
        /// </summary>
        public void SaveTraceToFile(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(QueryResults, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// Сохраняет наборы строк, которые вернул запрос, в XML со схемой.
        /// </summary>
        public void SaveResultToXml(string path, SniffedQueryResult result)
        {
            var dataSet = result?.ReturnedDataSet ?? new DataSet();
            dataSet.WriteXml(path, XmlWriteMode.WriteSchema);
        }
    }
}
