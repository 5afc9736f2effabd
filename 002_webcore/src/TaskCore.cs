/*
 * Holds the state of one request whose result is sent back to the browser over SignalR instead of
 * in the HTTP response. A subclass builds it with the connection, client and request ids and can
 * set the Stopwatch, Url and LoadParams. It then calls Process with whatever its work produced.
 * Process turns that value into content the client can use and stores it in Result. CallBack then
 * saves it in the shared SignalRHub dictionaries and pushes it to the connection together with the
 * elapsed time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data.Client.Cancellable;
using Allabex.Core.DataPipelines;
using Allabex.Core.ObjectNotify;
using Allabex.Core.Serialization.Json;
using Allabex.ErrorManager.Client;
using Allabex.WCF.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using web_core.Models;

namespace web_core {
    public class TaskCore {

        public UserSession UserSession;
        protected readonly HttpContext m_context;
        protected readonly ILogger m_logger;
        protected readonly IUserSessionStorage UserSessionStorage;
        public object Result;
        internal readonly CancellationTokenSource TokenSource = new CancellationTokenSource();
        public string Url { get; set; }
        public object LoadParams { get; set; }
        public string ClientID { get; set; }

        public string XpksId { get; set; }
        /// <summary>
        /// When no subclass sets this, the pushed runtime is "00:00:00.00".
        /// </summary>
        protected Stopwatch Watch { get; set; }
        private string ConnectionID { get; set; }
        protected string SignalRRid { get; set; }
        private bool IsShowError { get; set; }

        /// <summary>
        /// With noCallBack set, the value is only stored in Result and nothing is pushed.
        /// </summary>
        protected internal async Task Process(object result, bool noCallBack = false) {
            try {
                dynamic value = result;
                // A null result skips conversion and is still stored and pushed as null.
                if (!(value is null)) {
                    if (value is ContentResult contentResult) {
                        value = contentResult.Content;
                    } else if (value is JsonResult jsonResult) {
                        value = jsonResult.Value;
                    } else if (value is FileActionResult || value is FileResult || value is string) {
                    } else if (value is Task task) {
                        // Recursion unwraps nested tasks, so a Task<JsonResult> ends up as its
                        // Value; noCallBack is carried through so only one push happens. A Task
                        // without a value is processed as null.
                        await Process(await GetTaskResultAsync(task), noCallBack);
                        return;
                    } else {
                        // Any other object, including plain lists or DataSets, reaches the client
                        // as a JSON string made with JsonDataSetConverter.
                        value = JsonConvert.SerializeObject(value, new JsonDataSetConverter());
                    }
                }
                Result = value;
                if (!noCallBack)
                    await CallBack();
            } catch (ThreadAbortException) {
                
            }
            catch (OperationCanceledException) {
                
            }
            catch (CancelDbCommandException) {
                
            }
            catch (Exception ex) {
                // Ordinary failures become an error object built by ErrorManager, which is pushed
                // like a normal result so the client still gets an answer. The cancellation and
                // abort cases above end silently with no push.
                Result = await ErrorManager.CreateAndLogErrorAsync(ex, m_logger, UserSession, "", "", ExceptionGroup.Dialog, null);
                if (!noCallBack)
                    await CallBack();
            }
        }

        /// <summary>
        /// Awaits the task and gives its value, read through reflection so that a Task&lt;T&gt; of any T
        /// yields it without knowing T at compile time; a Task without a value (a plain Task, or an
        /// async method's Task&lt;VoidTaskResult&gt;) gives null.
        /// </summary>
        protected static async Task<object> GetTaskResultAsync(Task task) {
            // A faulted task rethrows here, so its exception reaches the catch blocks in Process.
            await task;
            var resultProperty = task.GetType().GetProperty("Result");
            // The type is matched by name because the runtime's VoidTaskResult type can't be named
            // from user code.
            return resultProperty == null || resultProperty.PropertyType.Name == "VoidTaskResult" ? null : resultProperty.GetValue(task);
        }

        private async Task CallBack() {
            TimeSpan ts = new TimeSpan(0);
            if (Watch != null) {
                Watch.Stop();
                ts = Watch.Elapsed;
            }
           // For example, 65.237 seconds formats as "00:01:05.23": milliseconds are cut to
           // hundredths, and whole days are dropped because only the Hours component is used.
           var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
            try {
                // The first result for a client creates that client's per-request store.
                if (!SignalRHub.ConnectionValues.Keys.Contains(ClientID)) {
                    SignalRHub.ConnectionValues[ClientID] =
                        new ConcurrentDictionary<string, SignalRHub.ResultValue>();
                }

                var connectionValue = SignalRHub.ConnectionValues[ClientID];
                // Entries are keyed by the request id, so a later result for the same rid replaces
                // the earlier one.
                connectionValue[SignalRRid] = new SignalRHub.ResultValue {
                    rid = SignalRRid,
                    result = Result,
                    loadParams = LoadParams,
                    showError = IsShowError,
                    runtime = elapsedTime
                };
                // The same store is also registered under the connection id, so a lookup by either
                // id reaches these results.
                SignalRHub.ConnectionValues[ConnectionID] = connectionValue;
                
            } catch (Exception ex) {
                m_logger.LogError(ex, "Ошибка Не смогли положить в ConcurrentDictionary! url={0} rid={1}",Url, SignalRRid);
            }
           // This sits outside the try block, so the push is still attempted if storing the result
           // failed.
           await SignalRHub.ConnectionProxy(ConnectionID, "CallBack", new object[] {SignalRRid, Result, LoadParams, IsShowError, elapsedTime});
            
        }

        /// <summary>
        /// Throws ConnectionException when the client has no mapped connection or no registered
        /// response. A registered null response does nothing.
        /// </summary>
        private void Callback(string clientId, string message) {
            if (SignalRHub.ConnectionMap.TryGetValue(clientId, out var connectionId)) {
                if (SignalRHub.Responses.TryGetValue(clientId, out var response)) {
                    response?.Invoke(connectionId, message);
                }
                else {
                    throw new ConnectionException();
                }
            }
            else {
                throw new ConnectionException();
            }
        }

        /// <summary>
        /// UserSession and Watch are not set here.
        /// </summary>
        protected TaskCore(HttpContext context, string connectionId, string clientId, string signalRRid,bool showError, ILogger logger, IUserSessionStorage userSessionStorage) {
            m_context = context;
            m_logger = logger;
            UserSessionStorage = userSessionStorage;
            ConnectionID = connectionId;
            ClientID = clientId;
            SignalRRid = signalRRid;
            IsShowError = showError;
        }
    }
}
