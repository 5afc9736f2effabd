using System.Data;

namespace Allabex.MSS.DomainObjects.Data
{
    /// <summary>
    /// Результат операции в виде набора таблиц.
    /// </summary>
    public class DataResult
    {
        public DataResult()
        {
        }

        public DataResult(DataSet data)
        {
            Data = data;
        }

        /// <summary>
        /// Таблицы результата.
        /// </summary>
        public DataSet Data { get; set; }
    }
}
