/*
 * Runs a controller method chosen by a URL on a background task for one client: it restores the
 * user session and data source, applies the IP safe list, resolves the controller from an Autofac
 * scope and invokes the method. Any error thrown inside the call is turned into a JsonResult.
 * AnalyzeTaskResult then unwraps faults and cancellations from the returned task and passes the
 * outcome to Process. The static PipeLine, keyed by SignalR request id, holds the cancellation
 * source and thread of the running call, so CancelTasks can cancel it when a new call arrives for
 * the same id. The expected order is constructor, then InitTask, then AnalyzeTaskResult on the
 * task InitTask returned.
 */
using Autofac;
using Allabex.Core.Chips;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.ErrorManager.Client;
using Allabex.SafeListFilter.Interfaces;
using Allabex.Webservice.Lib;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Prometheus;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using web_core.Controllers;
using web_core.Models;
using Allabex.Core;
using Allabex.Core.Data.Client.Cancellable;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace web_core
{
    public class TaskWrapper : TaskCore
    {
        /// <summary>
        /// Scope from which the controller type is resolved for each call; the controller is
        /// disposed when the call ends.
        /// </summary>
        private readonly ILifetimeScope m_lifetimeScope;

        /// <summary>
        /// Holds data sources stored per client id under a key, read when InitTask gets a
        /// dataSourceKey.
        /// </summary>
        private readonly ISessionStorage m_sessionStorage;
        private readonly ISafeListService m_safeListService;
        /// <summary>
        /// Shared by all instances and keyed by SignalRRid; each array has slot 1 for the running
        /// thread and slot 2 for its CancellationTokenSource. Calls without a SignalRRid fill a
        /// local array that is never registered here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<object[]>> PipeLine = new ConcurrentDictionary<string, List<object[]>>();
        public static readonly ConcurrentDictionary<string, object> Handlers = new ConcurrentDictionary<string, object>();


        /// <summary>
        /// Таймаут для ping'а для проверки наличия соединения
        /// </summary>
        private const int CHECK_CONNECTION_INTERVAL = 300;
        public Task<object> InitTask(string dataSourceKey = null, string idObjX = null, bool noSession = false)
        {
            // The token is taken before Task.Run, so a source cancelled before the task starts
            // yields a canceled task without running the body.
            var cancellationToken = TokenSource.Token;
            Watch = Stopwatch.StartNew();
            return Task.Run(async () =>
                {
                    // Если ClientId не указан то не возвращаем никакого результата
                    if (string.IsNullOrEmpty(ClientID))
                    {
                        // An empty ClientID gives a null result, not an exception, so
                        // AnalyzeTaskResult still passes null to Process.
                        return null;
                    }
                    if (noSession)
                    {
                        // Только геокартинки пока
                        this.UserSession = new UserSession();
                    }
                    else
                    {
                        using (SignalRHub.SessionRestoreDuration.NewTimer())
                        {
                            // The Prometheus timer records how long restoring the session took.
                            UserSession = await UserSession.GetCurrentUserAsync(ClientID, this.UserSessionStorage);
                        }
                    }

                    // если настроен список разрешенных или запрещенных к подключению IP-адрессов
                    if (m_safeListService.SafeListEnabled && !string.IsNullOrEmpty(UserSession.ConnectionSettings?.UserHostAddress) && UserSession.IsAuthorized &&
                        !await m_safeListService.CheckByUserAsync(UserSession.ConnectionSettings.UserHostAddress, UserSession.ConnectionSettings, cancellationToken)
                    )
                    {
                        // The check runs only when the safe list is enabled, the host address is
                        // known and the user is authorized. This throw is outside the try below,
                        // so it faults the task and AnalyzeTaskResult reports it.
                        throw new SoftException(string.Format(LocalizableResources.ServiceExtender_ExecuteInternalAsync_Доступ_к_серверу_приложений_с_IP_адреса__0__запрещен,
                            UserSession.ConnectionSettings.UserHostAddress));
                    }

                    // The project class is copied from the session only until ApplicationContext
                    // reports it as built.
                    if (!ApplicationContext.Current.ProjectClassBuilt && UserSession != null) ApplicationContext.Current.ProjectClass = UserSession.ProjectClass;

                    // Попытка получить источник данных из сессии
                    DataSource dataSource = null;
                    // The key is checked before the read, so a missing key leaves dataSource null
                    // and the fallback below applies.
                    if (!string.IsNullOrEmpty(dataSourceKey) && await m_sessionStorage.ContainsKeyAsync(ClientID, dataSourceKey))
                    {
                        dataSource = await m_sessionStorage.GetAsync<DataSource>(ClientID, dataSourceKey);
                    }

                    // источник из сессии или предопределенный при запуске основного приложения
                    if (UserSession != null)
                    {
                        if (dataSource != null)
                        {
                            UserSession.DataSource = dataSource;
                        }
                        else
                        {
                            // усли в сессии нет источника данных (т.е. не проблема сессии в этом конкретном момент)
                            // и если это не геокартиночное подкдючение, и если источник данных не равен исходному
                            if (UserSession.DataSource != null && UserSession.DataSource.Id != UserSession.MainDataSource?.Id)
                            {
                                // With no stored source, a session whose data source differs from
                                // its main one is reset to the main one for this call.
                                UserSession.DataSource = UserSession.MainDataSource;
                            }
                        }
                    }

                    // Licensing mode becomes Any whenever a key is passed, even if no data source
                    // was found under it.
                    if (UserSession != null && dataSourceKey != null) UserSession.CurrentLicensingMode = LicensingMode.Any;

                    // Подготовка для сбора результата выполнения хэндлера и доступа к HTTP-сессии
                    object[] pipe = new object[3];

                    // Указывает, нужно ли отменить все остальные обработки данного клиента на сервере для подключения SignalR, инициировавшего данную обработку
                    if (!string.IsNullOrWhiteSpace(SignalRRid) && PipeLine != null)
                    {
                        // Если есть выполняемая для этого клиента SignalR процедура то отменяем её выполнение
                        if (PipeLine.ContainsKey(SignalRRid))
                        {
                            // CancelTasks cancels the earlier call for this id and removes its
                            // entry, which lets the TryAdd below register this call.
                            CancelTasks(SignalRRid);
                        }

                        // Создание ресурса для сохранения линка к текущей процедуре для клиента SignalR
                        PipeLine.TryAdd(SignalRRid, new List<object[]> { new object[3] });
                        // After this line pipe is the registered array, so the writes to slots 1
                        // and 2 below are what CancelTasks sees.
                        if (PipeLine.TryGetValue(SignalRRid, out var pipes)) pipe = pipes[0];
                    }

                    // Инициа передачи токена отмены процедуры
                    pipe[2] = TokenSource;

                    // получение информации о целевой процедуре
                    Type type = Resolver.GetClass(Url);
                    // Type and method are both derived from Url; procedureParams are then built to
                    // match that method's signature.
                    var method = Resolver.GetMethod(type, Url);

                    // подготовка параметров к передаче в процедуру
                    object[] procedureParams = Resolver.ManageParameters(method, LoadParams, cancellationToken);

                    // Инициализация контроллера
                    var currentThread = Thread.CurrentThread;
                    //Добавление в pipe потока
                    pipe[1] = currentThread;

                    // Checked before the controller is resolved, so a call cancelled during
                    // session restore or parameter preparation creates no controller.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Создание обработчика контроллера
                    using (var controller = (IBaseController)m_lifetimeScope.Resolve(type))
                    {
                        try
                        {
                            using (SignalRHub.ServiceOperationsInProgress.TrackInProgress())
                            {
                                var baseType = controller.GetType().BaseType;

                                // Only the immediate base type is tested, by substring of its full
                                // name; such controllers also get the raw parameters as a
                                // dictionary in AllParams.
                                if (baseType != null && baseType.FullName != null && baseType.FullName.Contains("ListOperationController") && LoadParams != null)
                                {
                                    controller.AllParams = JsonConvert.DeserializeObject<Dictionary<string, object>>(LoadParams.ToString());
                                }

                                // Call state is copied onto the controller before the method is
                                // invoked, since the controller comes from the scope without it.
                                controller.ControllerContext.HttpContext = m_context;
                                controller.UserSession = this.UserSession;
                                controller.ClientId = this.ClientID;
                                controller.SignalRRid = this.SignalRRid;
                                controller.IdObjX = idObjX;

                                // Вызов обработчки контроллера
                                var res = method.Invoke(controller, procedureParams);
                                // Async controller methods return a Task, which is awaited here so
                                // Result holds the value rather than the task.
                                if (res is Task task)
                                {
                                    // A Task<T> of any T yields its value, a Task without a value null.
                                    Result = await GetTaskResultAsync(task);
                                }
                                else
                                {
                                    Result = res;
                                }

                            }

                        }
                        catch (OperationCanceledException)
                        {
                            Result = null;
                            // Cancellation is rethrown, so AnalyzeTaskResult returns without
                            // calling Process.
                            throw;
                        }
                        catch (ThreadAbortException)
                        {
                            Result = null;
                            throw;
                        }
                        catch (CancelDbCommandException)
                        {
                            Result = null;
                            // Converted so a cancelled database command ends the same way as any
                            // other cancellation.
                            throw new OperationCanceledException();
                        }
                        catch (AggregateException ae)
                        {
                            // Each inner exception is logged with the URL before the whole
                            // aggregate goes to ErrorManager.
                            foreach (var e in ae.InnerExceptions)
                            {
                                m_logger.LogError(e, "InitTask Error:{O}", Url);
                            }

                            var error = await ErrorManager.CreateAndLogErrorAsync(ae, m_logger, UserSession);
                            Result = new JsonResult(error);

                        }
                        catch (TargetInvocationException e)
                        {
                            // Reflection wraps exceptions thrown by the invoked method, so the
                            // inner exception is the one reported.
                            var error = await ErrorManager.CreateAndLogErrorAsync(e.InnerException, m_logger, UserSession);
                            Result = new JsonResult(error);
                        }
                        catch (Exception e)
                        {
                            var error = await ErrorManager.CreateAndLogErrorAsync(e, m_logger, UserSession);
                            Result = new JsonResult(error);
                        }
                    }

                    // When the session needs a new access token, the result is wrapped; for
                    // example, a Result of 5 becomes { result = 5, __newAccessTokenValue = true }.
                    // Otherwise Result is returned unchanged.
                    return UserSession != null && UserSession.NeedUpdateAccessToken() ? new { result = Result, __newAccessTokenValue = true } : Result;
                }, cancellationToken);
        }

        public async Task AnalyzeTaskResult(Task<object> res)
        {
            if (res.IsFaulted)
            {
                Exception e = res.Exception;
                // The loop unwraps nested wrappers while an inner exception exists. For example,
                // AggregateException, then TargetInvocationException, then
                // OperationCanceledException ends on the last one, which returns silently.
                while ((e is AggregateException || e is TargetInvocationException || e is Npgsql.NpgsqlException) && e.InnerException != null)
                    e = e.InnerException;
                if (e is OperationCanceledException)
                {
                    return;
                }

                var error = await ErrorManager.CreateAndLogErrorAsync(e, m_logger, UserSession);
                var result = new JsonResult(error);
                await Process(result);
                return;
            }
            // A canceled task is only logged; nothing is sent to Process.
            if (res.IsCanceled)
            {
                m_logger.LogInformation("InitTask Cancel:{O}", Url);
                return;
            }

            // A task that finished is still discarded if its token was cancelled meanwhile, for
            // example by a newer call with the same SignalRRid.
            if (TokenSource.Token.IsCancellationRequested)
            {
                m_logger.LogInformation("InitTask Cancel:{O}", Url);
                return;
            }
            // The task has neither faulted nor been canceled here; its value, including null for a
            // missing ClientID, goes to Process.
            var obj = await res;
            await Process(obj);

        }

        /// <summary>
        /// Url and loadParams are kept for InitTask; the connection and session values go to the
        /// base class.
        /// </summary>
        public TaskWrapper(string url, object loadParams, HttpContext context, string connectionId, string clientId, string signalRRid, bool showError, ILifetimeScope lifetimeScope, ILogger logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ISafeListService safeListService) : base(context, connectionId, clientId, signalRRid, showError, logger, userSessionStorage)
        {
            m_lifetimeScope = lifetimeScope;
            m_sessionStorage = sessionStorage;
            m_safeListService = safeListService;
            Url = url;
            LoadParams = loadParams;
        }

        /// <summary>
        /// Cancels every token source registered under rid and then removes the entry; an empty rid
        /// does nothing.
        /// </summary>
        public static void CancelTasks(string rid)
        {
            if (string.IsNullOrEmpty(rid)) return;
            try
            {
                if (PipeLine.TryGetValue(rid, out var pipes))
                {
                    foreach (var pipe in pipes)
                    {
                        var tokenSource = (CancellationTokenSource)pipe[2];
                        tokenSource.Cancel();
                        pipe[2] = tokenSource;
                        PipeLine.TryUpdate(rid, pipes, pipes);
                    }
                }
                // Removal lets the next call for the same rid register a fresh entry. If an
                // exception is thrown earlier, the catch below swallows it and this removal is
                // skipped.
                PipeLine.TryRemove(rid, out _);
            }
            catch (Exception)
            { }
        }
    }
}
