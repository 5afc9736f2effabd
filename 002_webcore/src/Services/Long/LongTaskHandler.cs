/*
 * Reports progress text for one long task to one client. Repeats of the last value are skipped. A
 * new value goes over SignalR when the client has a live connection and the task is not polling.
 * Otherwise it is saved in session storage under the client and task IDs, where a polling client
 * can read it. Both paths block until the send or save finishes.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading;
using web_core.Models;
using web_core.Models.Core;

namespace web_core.Services.Long
{
    public class LongTaskHandler : IProgress<string>
    {
        public const string SIGNALR_METHOD = "LongTaskInfo";

        private readonly string m_clientId;
        private readonly LongTaskInfo m_longTaskInfo;
        private string m_progress;
        private readonly ISessionStorage m_sessionStorage;

        public LongTaskHandler(string clientId, LongTaskInfo longTaskInfo, ISessionStorage sessionStorage)
        {
            m_clientId = clientId;
            m_longTaskInfo = longTaskInfo;
            m_sessionStorage = sessionStorage;
        }

        #region Implementation of IProgress<in string>

        public void Report(string value)
        {
            // The stored value starts as null, so a first report of null is dropped as a repeat.
            if (m_progress == value)
                return;
            
            m_progress = value;
            var clientProxy = SignalRHub.GetClientProxy(m_clientId);
            if (clientProxy != null && !m_longTaskInfo.Polling)
            {
                m_longTaskInfo.Progress = m_progress;
                clientProxy.SendAsync(SIGNALR_METHOD, m_longTaskInfo, CancellationToken.None).GetAwaiter().GetResult();
            } else {
                m_longTaskInfo.Progress = m_progress;
                m_sessionStorage.PutAsync(m_clientId, m_longTaskInfo.Id, m_longTaskInfo).GetAwaiter().GetResult();
            }
        }
        #endregion
    }
}
