using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Allabex.Core.DomainModels.SQLAdmin;

namespace Allabex.Core.Data.SqlTrace
{
    /// <summary>
    /// Точка трассировки SQL в слое данных. Слой данных сообщает о каждой выполненной команде
    /// подключения, у которого включён режим трассировки (<see cref="ConnectionSettings.SniffMode"/>);
    /// запрос достаётся запущенным трассировкам того же клиентского приложения и базы данных, после
    /// чего вызывается <see cref="QuerySniffed"/>.
    /// </summary>
    public static class QueryResultSniffer
    {
        /// <summary>
        /// Пространства имён служебного кода платформы: его запросы скрыты, пока трассировка не
        /// показывает скрытые.
        /// </summary>
        private static readonly string[] HiddenCallerNamespaces =
        {
            "Allabex.Core.Configuration.SqlConfig", "Allabex.Core.Chips", "Allabex.Core.Licensing"
        };

        private static readonly ConcurrentDictionary<SqlTraceModel, ConcurrentQueue<SniffedQueryResult>> m_traces =
            new ConcurrentDictionary<SqlTraceModel, ConcurrentQueue<SniffedQueryResult>>();

        /// <summary>
        /// Записан новый запрос.
        /// </summary>
        public static event EventHandler QuerySniffed;

        /// <summary>
        /// Слой данных выполнил команду (любого подключения, независимо от режима трассировки):
        /// параметры подключения, команда, начало выполнения (UTC) и ошибка или null. Так запросы
        /// видит серверная трассировка.
        /// </summary>
        public static event Action<ConnectionSettings, DbCommand, DateTime, Exception> CommandExecuted;

        /// <summary>
        /// Есть ли подписчики на <see cref="QuerySniffed"/>.
        /// </summary>
        public static bool isExistEventsQuerySniffed()
        {
            return QuerySniffed != null;
        }

        /// <summary>
        /// Снимает всех подписчиков <see cref="QuerySniffed"/>.
        /// </summary>
        public static void ClearQuerySniffed()
        {
            QuerySniffed = null;
        }

        /// <summary>
        /// Режим трассировки, запущенной для идентификатора (того же клиентского приложения и базы
        /// данных); если такой нет — выключенный режим.
        /// </summary>
        public static object GetSniffMode(SqlTraceIdentifier identifier)
        {
            var model = m_traces.Keys.FirstOrDefault(trace => ReferenceEquals(trace.OutcomeIdentifier, identifier))
                        ?? m_traces.Keys.FirstOrDefault(trace => Matches(trace.OutcomeIdentifier as SqlTraceIdentifier, identifier?.ClientAppId, identifier?.DatabaseName));
            return model?.SniffMode ?? new SqlSniffMode();
        }

        /// <summary>
        /// Начинает собирать запросы для трассировки.
        /// </summary>
        public static void Register(SqlTraceModel model)
        {
            m_traces.TryAdd(model, new ConcurrentQueue<SniffedQueryResult>());
        }

        /// <summary>
        /// Перестаёт собирать запросы для трассировки; несобранные запросы отбрасываются.
        /// </summary>
        public static void Unregister(SqlTraceModel model)
        {
            m_traces.TryRemove(model, out _);
        }

        /// <summary>
        /// Запросы, собранные для трассировки с прошлого вызова.
        /// </summary>
        public static IList<SniffedQueryResult> Take(SqlTraceModel model)
        {
            var result = new List<SniffedQueryResult>();
            if (m_traces.TryGetValue(model, out var queue))
            {
                while (queue.TryDequeue(out var query))
                {
                    result.Add(query);
                }
            }

            return result;
        }

        /// <summary>
        /// Сообщение слоя данных о выполненной команде: передаётся <see cref="CommandExecuted"/>, а
        /// запущенным трассировкам — если у подключения трассировка включена. Ошибки трассировки на
        /// команду не влияют.
        /// </summary>
        /// <param name="settings">Параметры подключения команды.</param>
        /// <param name="command">Выполненная команда.</param>
        /// <param name="beginUtcTime">Начало выполнения (UTC).</param>
        /// <param name="result">Наборы строк, которые вернула команда, или null.</param>
        /// <param name="error">Ошибка команды или null.</param>
        /// <param name="caller">Метод, выполнивший команду (<see cref="GetCaller"/>), или null.</param>
        public static void OnQueryExecuted(ConnectionSettings settings, DbCommand command, DateTime beginUtcTime, DataSet result, Exception error,
            MethodBase caller = null)
        {
            var listeners = CommandExecuted;
            if (listeners != null)
            {
                foreach (Action<ConnectionSettings, DbCommand, DateTime, Exception> listener in listeners.GetInvocationList())
                {
                    try
                    {
                        listener(settings, command, beginUtcTime, error);
                    }
                    catch (Exception)
                    {
                        // A listener's failure must not fail the traced command.
                    }
                }
            }

            var mode = settings?.SniffMode;
            if (mode == null || !mode.Enabled || m_traces.IsEmpty)
            {
                return;
            }

            try
            {
                var query = CreateResult(settings, command, beginUtcTime, mode.WithResults ? result : null, error, caller);
                var sniffed = false;
                foreach (var pair in m_traces)
                {
                    var traceMode = pair.Key.SniffMode;
                    if (!Matches(pair.Key.OutcomeIdentifier as SqlTraceIdentifier, settings.ClientAppId, settings.DataBase)
                        || (query.IsHidden && !traceMode.ShowHidden))
                    {
                        continue;
                    }

                    pair.Value.Enqueue(traceMode.WithResults || query.ReturnedDataSet == null ? query : WithoutResults(query));
                    sniffed = true;
                }

                if (sniffed)
                {
                    RaiseQuerySniffed();
                }
            }
            catch (Exception)
            {
                // A trace that fails must not fail the traced command.
            }
        }

        private static void RaiseQuerySniffed()
        {
            var handlers = QuerySniffed;
            if (handlers == null)
            {
                return;
            }

            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // One subscriber's failure must not stop the others or the traced command.
                }
            }
        }

        private static bool Matches(SqlTraceIdentifier identifier, string clientAppId, string database)
        {
            return identifier != null
                   && !string.IsNullOrEmpty(identifier.ClientAppId)
                   && string.Equals(identifier.ClientAppId, clientAppId, StringComparison.Ordinal)
                   && string.Equals(identifier.DatabaseName, database, StringComparison.OrdinalIgnoreCase);
        }

        private static SniffedQueryResult CreateResult(ConnectionSettings settings, DbCommand command, DateTime beginUtcTime, DataSet result, Exception error,
            MethodBase caller)
        {
            var parameters = new Dictionary<string, object>();
            var number = 1;
            foreach (DbParameter parameter in command.Parameters)
            {
                var name = string.IsNullOrEmpty(parameter.ParameterName) ? "$" + number : parameter.ParameterName;
                parameters[name] = parameter.Value is DBNull ? null : parameter.Value;
                number++;
            }

            return new SniffedQueryResult
            {
                AppName = settings.ClientAppId,
                CommandText = command.CommandText,
                ErrorMessage = error?.Message,
                ParameterValues = parameters,
                ReturnedDataSet = result,
                ServerName = settings.Server,
                DataBaseName = settings.DataBase,
                UserName = settings.UserName,
                DataSourceType = settings.DataSourceType,
                BeginUtcTime = beginUtcTime,
                EndUtcTime = DateTime.UtcNow,
                CallingMethodName = caller == null ? null : caller.DeclaringType?.FullName + "." + caller.Name,
                IsHidden = caller?.DeclaringType?.Namespace != null && HiddenCallerNamespaces.Any(ns => caller.DeclaringType.Namespace.StartsWith(ns, StringComparison.Ordinal))
            };
        }

        private static SniffedQueryResult WithoutResults(SniffedQueryResult query)
        {
            var copy = query.Copy();
            copy.ReturnedDataSet = null;
            return copy;
        }

        /// <summary>
        /// Метод, выполняющий команду подключения, если запросы подключения трассируются (иначе null):
        /// первый метод стека вне слоя данных, среды выполнения и драйвера (для асинхронного метода —
        /// сам метод, а не его конечный автомат). Слой данных вызывает его до первого await, пока
        /// вызывающий метод ещё в стеке.
        /// </summary>
        public static MethodBase GetCaller(ConnectionSettings settings)
        {
            var mode = settings?.SniffMode;
            if (mode == null || !mode.Enabled || m_traces.IsEmpty)
            {
                return null;
            }

            foreach (var frame in new StackTrace(1, false).GetFrames())
            {
                var method = frame.GetMethod();
                var type = method?.DeclaringType;
                if (type == null)
                {
                    continue;
                }

                // An async method runs as MoveNext of a nested state machine: report the outer method.
                if (method.Name == "MoveNext" && type.DeclaringType != null && type.Name.StartsWith("<", StringComparison.Ordinal))
                {
                    var outerName = type.Name.Substring(1, type.Name.IndexOf('>') - 1);
                    type = type.DeclaringType;
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == outerName) ?? method;
                }

                var ns = type.Namespace ?? string.Empty;
                if (ns.StartsWith("System", StringComparison.Ordinal) || ns.StartsWith("Microsoft", StringComparison.Ordinal)
                    || ns.StartsWith("Npgsql", StringComparison.Ordinal) || ns.StartsWith("Allabex.Core.Data", StringComparison.Ordinal)
                    || type.Name.StartsWith("<", StringComparison.Ordinal))
                {
                    continue;
                }

                return method;
            }

            return null;
        }
    }
}
