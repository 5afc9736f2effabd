using System;
using System.Threading;
using System.Threading.Tasks;
using web_core.Models.Core;

namespace web_core.Services.Long
{
    /// <summary>
    /// Запуск длительных задач в фоне и их отмена по id.
    /// </summary>
    public interface ILongTaskRunner
    {
        LongTaskInfo Execute<T>(Func<T, LongTaskInfo, CancellationTokenSource, Task> action, string description = null, bool polling = false);

        LongTaskInfo Execute(Func<LongTaskInfo, CancellationTokenSource, Task> action, string description = null, bool polling = false);

        void Cancel(string id);
    }
}
