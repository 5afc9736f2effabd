using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.ReportManager.Enums;
using Allabex.Meta.DomainObjects;

namespace Allabex.Reports.Client
{
    /// <summary>
    /// Очередь заданий на печать сервиса отчётов (таблица dbo.print_tasks): список заданий
    /// пользователя и их удаление.
    /// </summary>
    public class ReportsAdapter : IAdapter
    {
        /// <summary>
        /// Строки списка заданий: столбцы схемы списка (checked, name, state, msg, date) и id.
        /// </summary>
        private const string SELECT_TASKS =
            "SELECT id, 0 AS checked, name, state, msg, date FROM dbo.print_tasks WHERE user_name = $1 AND print_type = $2 ORDER BY date DESC, id";

        private const string DELETE_TASKS =
            "DELETE FROM dbo.print_tasks WHERE user_name = $1 AND id = ANY($2) RETURNING id";

        /// <summary>
        /// Задания на печать пользователя источника данных.
        /// </summary>
        /// <param name="args">Подключение; Arguments[0] — <see cref="PrintServiceParam"/>: вид заданий
        /// и источник данных, чей пользователь их поставил.</param>
        /// <returns><see cref="RelationalOutcome"/> с одной таблицей заданий, новые сначала.</returns>
        public async Task<object> GetTasksAsync(CommandArguments args, CancellationToken cancellationToken)
        {
            var param = (PrintServiceParam)args.Arguments[0];
            var query = new CommandArguments(args.ConnectionSettings, args.LicensingMode)
            {
                Arguments = new object[] { param.DataSource.Connection.UserName, param.PrintType.ToString() }
            };

            return new RelationalOutcome(await DataProvider.GetDataSetAsync(query, CommandType.Text, SELECT_TASKS, cancellationToken));
        }

        /// <summary>
        /// Пустой список заданий (когда печать выполняется в клиенте и очереди на сервере нет):
        /// таблица со столбцами списка заданий без строк.
        /// </summary>
        public object GetEmptyOutcome()
        {
            var table = new DataTable("Table");
            table.Columns.Add("id", typeof(string));
            table.Columns.Add("checked", typeof(int));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("state", typeof(string));
            table.Columns.Add("msg", typeof(string));
            table.Columns.Add("date", typeof(System.DateTime));

            var data = new DataSet();
            data.Tables.Add(table);
            return new RelationalOutcome(data);
        }

        /// <summary>
        /// Удаляет задания пользователя.
        /// </summary>
        /// <param name="args">Подключение; Arguments[0] — имя пользователя, Arguments[1] — id заданий
        /// (список строк).</param>
        /// <returns>Удалённые id; неудача с сообщением, если какое-то задание не найдено среди
        /// заданий пользователя.</returns>
        public async Task<DocumentDeleteResult> DeletePrintTasksAsync(CommandArguments args, CancellationToken cancellationToken)
        {
            var ids = (args.Arguments[1] as IEnumerable<string>)?.ToList() ?? new List<string>();
            var query = new CommandArguments(args.ConnectionSettings, args.LicensingMode)
            {
                Arguments = new object[] { args.Arguments[0], ids.ToArray() }
            };

            var deleted = (await DataProvider.GetDataTableAsync(query, CommandType.Text, DELETE_TASKS, cancellationToken))
                .AsEnumerable().Select(row => (string)row["id"]).ToList();
            var notFound = ids.Except(deleted).ToList();

            return notFound.Count == 0
                ? new DocumentDeleteResult(false, null) { Deleted = deleted }
                : new DocumentDeleteResult(true, "Задания на печать не найдены: " + string.Join(", ", notFound)) { Deleted = deleted };
        }
    }
}
