using web_core.Models;

namespace web_core
{
    /// <summary>
    /// Reads the state of a client's background task that the task stored in session storage under
    /// its id (a polled long task's <see cref="Models.Core.LongTaskInfo"/>, or a progress state
    /// saved while the client had no SignalR connection).
    /// </summary>
    public static class TaskClient
    {
        /// <summary>
        /// The stored state of the task, or null when this client has none under that id.
        /// </summary>
        public static object GetStatus(string taskId, string clientId, ISessionStorage sessionStorage)
        {
            if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(clientId))
            {
                return null;
            }

            return sessionStorage.Get(clientId, taskId);
        }
    }
}
