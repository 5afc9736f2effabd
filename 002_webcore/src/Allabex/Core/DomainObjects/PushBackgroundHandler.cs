/*
 * Wraps a progress callback for a background operation together with its identifiers and a
 * cancellation token. Each ReportProgress call builds event args stamped with the handler's TaskID
 * and passes them, with the handler itself, to the callback. Dispose drops the callback, so later
 * reports do nothing.
 */
using System;
using System.Threading;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Передаёт ход фоновой операции клиенту через обработчик хода.
    /// </summary>
    public class PushBackgroundHandler : IDisposable
    {
        private Action<PushBackgroundHandler, PushProgressChangedEventArgs> m_onProgress;

        public PushBackgroundHandler(Action<PushBackgroundHandler, PushProgressChangedEventArgs> onProgress, CancellationToken cancellationToken)
        {
            m_onProgress = onProgress;
            CancellationToken = cancellationToken;
        }

        public string ClientId { get; set; }

        public string TaskID { get; set; }

        public string SignalRRid { get; set; }

        public string CallBack { get; set; }

        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Сообщает ход операции: процент и состояние (сообщение или объект хода).
        /// </summary>
        public void ReportProgress(int progressPercentage, object userState)
        {
            // TaskID is read at call time, so it must be set before reporting for the args to
            // carry it. The null-conditional call keeps reports silent after Dispose or when the
            // callback is null.
            m_onProgress?.Invoke(this, new PushProgressChangedEventArgs(progressPercentage, userState) { TaskID = TaskID });
        }

        public void Dispose()
        {
            m_onProgress = null;
        }
    }

    /// <summary>
    /// Ход фоновой операции.
    /// </summary>
    public class PushProgressChangedEventArgs : EventArgs
    {
        public PushProgressChangedEventArgs(int progressPercentage, object userState)
        {
            ProgressPercentage = progressPercentage;
            UserState = userState;
        }

        public int ProgressPercentage { get; }

        public object UserState { get; }

        public string TaskID { get; set; }
    }
}
