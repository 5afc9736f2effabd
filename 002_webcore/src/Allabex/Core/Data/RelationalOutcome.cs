using System.Data;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Результат операции в виде наборов строк (как их возвращает <see cref="Client.DataProvider.GetDataSetAsync"/>).
    /// </summary>
    public class RelationalOutcome : IRelationalOutcome
    {
        public RelationalOutcome()
        {
        }

        public RelationalOutcome(DataSet data)
        {
            Data = data;
        }

        /// <summary>
        /// Наборы строк результата.
        /// </summary>
        public DataSet Data { get; set; }

        /// <summary>
        /// Первый набор строк результата или null, если наборов нет.
        /// </summary>
        public DataTable ToDataTable()
        {
            return Data != null && Data.Tables.Count > 0 ? Data.Tables[0] : null;
        }
    }
}
