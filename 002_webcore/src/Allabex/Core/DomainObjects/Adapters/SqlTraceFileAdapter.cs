using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using SqlServerTrace.StandIn;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Серверные трассировки SQL базы данных и их файлы: список, запуск, остановка, удаление и
    /// выгрузка файла. Каталог трассировок — таблицы dbo.trace_standin_trace и
    /// dbo.trace_standin_event (в SQL Server это sys.traces и файлы .trc); события записывает
    /// <see cref="ServerTraceStandIn"/>.
    /// </summary>
    public class SqlTraceFileAdapter : IAdapter
    {
        private const string ListSql =
            "SELECT t.trace_id, t.tracing_file, t.database_name, t.status, t.start_time, t.stop_time, " +
            "(SELECT count(*) FROM dbo.trace_standin_event e WHERE e.trace_id = t.trace_id)::integer AS event_count " +
            "FROM dbo.trace_standin_trace t WHERE t.database_name = current_database() ORDER BY t.trace_id";

        private const string EventsSql =
            "SELECT e.event_class AS \"EventClass\", e.text_data AS \"TextData\", e.login_name AS \"LoginName\", e.database_name AS \"DatabaseName\", " +
            "e.application_name AS \"ApplicationName\", e.start_time AS \"StartTime\", e.duration_ms AS \"Duration\", e.error AS \"Error\" " +
            "FROM dbo.trace_standin_event e JOIN dbo.trace_standin_trace t ON t.trace_id = e.trace_id " +
            "WHERE t.tracing_file = $1 AND t.database_name = current_database() ORDER BY e.event_id";

        /// <summary>
        /// Трассировки базы данных подключения: trace_id, tracing_file, database_name, status (1 —
        /// запущена), start_time, stop_time, event_count.
        /// </summary>
        public object LoadOutcome(CommandArguments args)
        {
            var data = new DataSet();
            data.Tables.Add(Query(args, ListSql));
            return new RelationalOutcome(data);
        }

        /// <summary>
        /// Создаёт и запускает трассировку базы данных подключения с файлом из
        /// <see cref="SqlTraceFileOutcome"/> (args.Arguments[0]); без имени файла оно строится из времени.
        /// </summary>
        /// <returns>Трассировка с её идентификатором.</returns>
        public object Start(CommandArguments args)
        {
            var outcome = args.Arguments?.Length > 0 ? args.Arguments[0] as SqlTraceFileOutcome : null;
            var file = string.IsNullOrWhiteSpace(outcome?.TracingFile) ? "trace_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") : outcome.TracingFile.Trim();
            var table = Query(args, "INSERT INTO dbo.trace_standin_trace (tracing_file, database_name) VALUES ($1, current_database()) " +
                                    "ON CONFLICT (tracing_file) DO NOTHING RETURNING trace_id, database_name", file);
            if (table.Rows.Count == 0)
            {
                throw new SoftException($"#msg#Файл трассировки {file} уже есть");
            }

            var traceId = Convert.ToInt32(table.Rows[0]["trace_id"]);
            ServerTraceStandIn.Start(traceId, (string)table.Rows[0]["database_name"]);
            return new SqlTraceFileOutcome { TraceId = traceId, TracingFile = file };
        }

        /// <summary>
        /// Останавливает трассировку (args.Arguments: идентификатор, файл).
        /// </summary>
        public void Stop(CommandArguments args)
        {
            var traceId = Convert.ToInt32(args.Arguments[0]);
            ServerTraceStandIn.Stop(traceId);
            Query(args, "UPDATE dbo.trace_standin_trace SET status = 0, stop_time = now() AT TIME ZONE 'utc' WHERE trace_id = $1 AND status = 1 RETURNING trace_id", traceId);
        }

        /// <summary>
        /// Удаляет трассировку и её файл (args.Arguments[0] — файл); запущенная трассировка
        /// сначала останавливается.
        /// </summary>
        public void Delete(CommandArguments args)
        {
            var table = Query(args, "DELETE FROM dbo.trace_standin_trace WHERE tracing_file = $1 AND database_name = current_database() RETURNING trace_id", args.Arguments[0]);
            foreach (DataRow row in table.Rows)
            {
                ServerTraceStandIn.Stop(Convert.ToInt32(row["trace_id"]));
            }
        }

        /// <summary>
        /// Выгружает файл трассировки (args.Arguments: файл, путь архива): события файла пишутся в
        /// XML, XML упаковывается в zip по пути архива.
        /// </summary>
        /// <returns>Результат, сообщение которого — архив в Base64.</returns>
        public QueryResult Save(CommandArguments args)
        {
            var file = Convert.ToString(args.Arguments[0]);
            var archivePath = Convert.ToString(args.Arguments[1]);
            var events = Query(args, EventsSql, file);
            events.TableName = "Event";

            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                var entry = archive.CreateEntry(Path.GetFileName(file.Replace('\\', '/')) + ".xml");
                using (var stream = entry.Open())
                {
                    events.WriteXml(stream, XmlWriteMode.WriteSchema);
                }
            }

            return new QueryResult(0, Convert.ToBase64String(File.ReadAllBytes(archivePath)));
        }

        private static DataTable Query(CommandArguments args, string sql, params object[] parameters)
        {
            var dataAccess = DataProvider.ResolveDataAccess(args);
            using (DbConnection connection = dataAccess.GetOpenConnection(args))
            using (var command = dataAccess.CreateCommand(connection, null, CommandType.Text, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable("Table");
                table.Load(reader);
                return table;
            }
        }
    }
}
