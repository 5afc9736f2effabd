using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using web_core.Controllers;

namespace web_core.Tests.Dispatch
{
    /// <summary>
    /// A controller the tests run through POST /Core/Load: it echoes its bound parameters, waits for
    /// cancellation, reports progress, asks for the signed-in user, stores a text without returning a
    /// value, or fails.
    /// </summary>
    public class DispatchProbeController : BaseController<DispatchProbeController>
    {
        /// <summary>
        /// The token a running Wait was given, by its key.
        /// </summary>
        public static readonly ConcurrentDictionary<string, TaskCompletionSource<CancellationToken>> Waiting = new ConcurrentDictionary<string, TaskCompletionSource<CancellationToken>>();

        public DispatchProbeController(ILogger<DispatchProbeController> logger, IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
        }

        public object Describe(string name, int count, string filter, DataSet data, bool flag = true)
        {
            return new { name, count, filter, rows = data?.Tables["t"]?.Rows.Count, flag, user = UserSession?.Name, clientId = ClientId };
        }

        public async Task<object> Wait(string key, CancellationToken cancellationToken)
        {
            Waiting.GetOrAdd(key, _ => new TaskCompletionSource<CancellationToken>()).TrySetResult(cancellationToken);
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return "finished";
        }

        public async Task<object> WhoAmI()
        {
            var user = await TryGetAuthUser();
            return user.Name;
        }

        public object Fail()
        {
            throw new InvalidOperationException("probe failure");
        }

        /// <summary>
        /// The texts Store was given, by their key.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Stored = new ConcurrentDictionary<string, string>();

        public async Task Store(string key, string text)
        {
            await Task.Yield();
            Stored[key] = text;
        }

        public Task<Task> StoreLater(string key, string text)
        {
            return Task.FromResult(Store(key, text));
        }

        public string Progress(string text)
        {
            Handler.ReportProgress(50, text);
            return "done";
        }
    }
}
