/*
 * Reports the progress and completion of a running task to one client. An update goes straight out
 * over SignalR when a hub connection for the client exists; otherwise it is stored in session
 * storage under the task's session id. GetTaskState reads stored updates back, and ClearTaskState
 * removes them.
 */
using System.Threading.Tasks;
using Allabex.Core;
using Microsoft.AspNetCore.SignalR;

namespace web_core.Models
{
    /// <summary>
    /// Класс для работы с состоянием прогресса запущеных процессов через signalR соединение
    /// </summary>
    public class TaskStateProgressSession
    {
        private readonly string        m_clientId;
        private readonly ISessionStorage m_sessionStorage;

        /// <summary>
        /// Client method names for progress and finish updates. When a name is null, that kind of
        /// update is dropped; derived classes can set these fields themselves.
        /// </summary>
        protected string progressClientMethod;
        protected string finishClientMethod;

        private bool isSignalRConnectionType => WebApplicationContext.Current.IsSignalRConnectionType;
        
        public TaskStateProgressSession(string clientId, ISessionStorage storage, 
            string progressMethod = null, string finishMethod = null)
        {
            m_clientId       = clientId;
            m_sessionStorage = storage;
            
            if (progressMethod != null)
            {
                progressClientMethod = progressMethod;
            }

            if (finishMethod != null)
            {
                finishClientMethod = finishMethod;
            }
        }

        public void SendTaskProgressState(string sessionId, object obj)
        {
            if (progressClientMethod != null)
            {
                SendState(progressClientMethod, sessionId, obj);
            }
        }
        
        public void SendTaskFinishState(string sessionId, object obj = null)
        {
            if (finishClientMethod != null)
            {
                SendState(finishClientMethod, sessionId, obj);
            }
        }

        /// <summary>
        /// The send and progress methods above do not wait for it; a failure stays on the returned
        /// task and is not passed back to them.
        /// </summary>
        public async Task SendState(string method, string sessionId, object obj)
        {
            // With no client id, nothing is sent or stored.
            if (m_clientId == null) return;
            var clientProxy = SignalRHub.GetClientProxy(m_clientId);
            if (clientProxy != null)
            {
                await clientProxy.SendAsync(method, obj);
            }
            else
            {
                // Without a live connection, the state is kept for polling under the client id and
                // session id.
                await m_sessionStorage.PutAsync(m_clientId, sessionId, obj);
            }
        }

        public async Task<T> GetTaskState<T>(string sessionId) where T:class
        {
            // A missing client or session id returns null instead of querying storage.
            if (m_clientId == null || sessionId == null)
            {
                return null;
            }
            return await m_sessionStorage.GetAsync<T>(m_clientId, sessionId);
        }

        /// <summary>
        /// With a null client or session id this does nothing.
        /// </summary>
        public virtual async Task ClearTaskState(string sessionId)
        {
            if (m_clientId != null && sessionId != null)
            {
                await m_sessionStorage.RemoveAsync(m_clientId, sessionId);
            }
        }
    }
}
