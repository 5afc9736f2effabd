using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects;
using Microsoft.AspNetCore.SignalR;
using Prometheus;

namespace web_core
{
    /// <summary>
    /// Хаб SignalR (/SignalRHub): клиент подключается со своим clientId в строке запроса и получает
    /// результаты задач и ход их выполнения.
    /// </summary>
    public class SignalRHub : Hub
    {
        private static IHubContext<SignalRHub> m_hubContext;

        /// <summary>
        /// Результаты задач по clientId (и по id подключения), затем по rid запроса.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, ResultValue>> ConnectionValues { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, ResultValue>>();

        /// <summary>
        /// Подключение клиента по clientId.
        /// </summary>
        public static ConcurrentDictionary<string, string> ConnectionMap { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Отправка ответа клиенту по clientId: (id подключения, сообщение).
        /// </summary>
        public static ConcurrentDictionary<string, Action<string, string>> Responses { get; } = new ConcurrentDictionary<string, Action<string, string>>();

        public static readonly Histogram SessionRestoreDuration = Metrics.CreateHistogram("web_core_session_restore_duration_seconds", "Время восстановления сессии пользователя.");

        public static readonly Gauge ServiceOperationsInProgress = Metrics.CreateGauge("web_core_service_operations_in_progress", "Выполняемые операции сервиса.");

        public SignalRHub(IHubContext<SignalRHub> hubContext)
        {
            m_hubContext = hubContext;
        }

        /// <summary>
        /// Результат задачи, отправленный клиенту методом CallBack.
        /// </summary>
        public class ResultValue
        {
            public string rid;
            public object result;
            public object loadParams;
            public bool showError;
            public string runtime;
        }

        /// <summary>
        /// Вызывает метод клиента на подключении.
        /// </summary>
        public static Task ConnectionProxy(string connectionId, string method, object[] args)
        {
            return connectionId == null || m_hubContext == null ? Task.CompletedTask : m_hubContext.Clients.Client(connectionId).SendCoreAsync(method, args);
        }

        /// <summary>
        /// Подключение клиента по clientId или null, если клиент не подключён.
        /// </summary>
        public static IClientProxy GetClientProxy(string clientId)
        {
            return clientId != null && m_hubContext != null && ConnectionMap.TryGetValue(clientId, out var connectionId) ? m_hubContext.Clients.Client(connectionId) : null;
        }

        /// <summary>
        /// Отправляет ход фоновой операции клиенту обработчика (метод клиента Progress).
        /// </summary>
        public static void OnProgress(PushBackgroundHandler handler, PushProgressChangedEventArgs args)
        {
            GetClientProxy(handler.ClientId)?.SendAsync("Progress", handler.SignalRRid, args.ProgressPercentage, args.UserState);
        }

        public override Task OnConnectedAsync()
        {
            var clientId = Context.GetHttpContext()?.Request.Query["clientId"].ToString();
            if (!string.IsNullOrEmpty(clientId))
            {
                ConnectionMap[clientId] = Context.ConnectionId;
                Responses[clientId] = (connectionId, message) => ConnectionProxy(connectionId, "Response", new object[] { message });
            }

            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            foreach (var pair in ConnectionMap)
            {
                if (pair.Value == Context.ConnectionId && ConnectionMap.TryRemove(pair.Key, out _))
                {
                    Responses.TryRemove(pair.Key, out _);
                }
            }

            ConnectionValues.TryRemove(Context.ConnectionId, out _);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
