// Stand-in for SQL Server's server-side trace: the server's trace engine behind sp_trace_create and
// sp_trace_setstatus, which writes the events of the sessions into the .trc file. PostgreSQL has no
// such engine. The trace catalogue stands in tables (dbo.trace_standin_trace and
// dbo.trace_standin_event, db/40-admin.sql), which SqlTraceFileAdapter reads and writes; this class
// plays the engine: while a trace runs, each command that this program runs on the traced database
// through the data layer (QueryResultSniffer.CommandExecuted) is written to the trace's events. It
// writes in a connection of its own, with the command's credentials and no licence check, outside
// the data layer's reporting. Which traces run is kept in memory, as the server keeps it.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Data.SqlTrace;

namespace SqlServerTrace.StandIn
{
    /// <summary>
    /// Серверная трассировка (заглушка): записывает команды трассируемой базы данных в события
    /// запущенных трассировок.
    /// </summary>
    public static class ServerTraceStandIn
    {
        /// <summary>
        /// Класс события выполненной команды.
        /// </summary>
        public const string BATCH_COMPLETED = "SQL:BatchCompleted";

        private const string InsertEventSql =
            "INSERT INTO dbo.trace_standin_event (trace_id, event_class, text_data, login_name, database_name, application_name, start_time, duration_ms, error) " +
            "SELECT t.trace_id, $2, $3, $4, $5, $6, $7, $8, $9 FROM unnest($1::integer[]) AS t(trace_id)";

        private static readonly ConcurrentDictionary<int, string> m_running = new ConcurrentDictionary<int, string>();
        private static readonly object m_subscribeLock = new object();
        private static bool m_subscribed;

        /// <summary>
        /// Запускает запись событий трассировки для базы данных.
        /// </summary>
        public static void Start(int traceId, string database)
        {
            m_running[traceId] = database;
            lock (m_subscribeLock)
            {
                if (!m_subscribed)
                {
                    QueryResultSniffer.CommandExecuted += OnCommandExecuted;
                    m_subscribed = true;
                }
            }
        }

        /// <summary>
        /// Останавливает запись событий трассировки.
        /// </summary>
        public static void Stop(int traceId)
        {
            m_running.TryRemove(traceId, out _);
        }

        private static void OnCommandExecuted(ConnectionSettings settings, DbCommand command, DateTime beginUtcTime, Exception error)
        {
            if (settings == null || m_running.IsEmpty)
            {
                return;
            }

            var traces = m_running.Where(pair => string.Equals(pair.Value, settings.DataBase, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray();
            if (traces.Length == 0)
            {
                return;
            }

            var args = new CommandArguments(settings.Clone(), LicensingMode.None);
            var dataAccess = DataProvider.ResolveDataAccess(args);
            using (var connection = dataAccess.GetOpenConnection(args))
            using (var insert = dataAccess.CreateCommand(connection, null, CommandType.Text, InsertEventSql, new object[]
                   {
                       traces, BATCH_COMPLETED, command.CommandText, settings.UserName, settings.DataBase, settings.ClientAppId,
                       beginUtcTime, (DateTime.UtcNow - beginUtcTime).TotalMilliseconds, error?.Message
                   }))
            {
                insert.ExecuteNonQuery();
            }
        }
    }
}
