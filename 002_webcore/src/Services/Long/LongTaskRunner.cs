/*
 * Starts long-running jobs in the background and returns their LongTaskInfo right away. Each job
 * is tracked in a concurrent dictionary by task ID, together with its CancellationTokenSource. The
 * generic Execute resolves the job's service from a new DI scope. Both overloads log job
 * exceptions and remove the entry when the job ends. Cancel removes the entry and signals the
 * token, so a job stops only if its action watches that token.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using web_core.Models.Core;

namespace web_core.Services.Long
{
    public class LongTaskRunner : ILongTaskRunner
    {
        private readonly IServiceScopeFactory ServiceScopeFactory;
        private readonly ILogger<LongTaskRunner> Logger;
        private readonly ConcurrentDictionary<string, Tuple<Task, CancellationTokenSource>> Tasks;

        public LongTaskRunner(IServiceScopeFactory serviceScopeFactory, ILogger<LongTaskRunner> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
            Tasks = new ConcurrentDictionary<string, Tuple<Task, CancellationTokenSource>>();
        }

        public LongTaskInfo Execute<T>(Func<T, LongTaskInfo, CancellationTokenSource, Task> action, string description = null, bool polling = false)
        {
            // An empty or null description falls back to the default text, which is also the first
            // progress value.
            var taskDescription = !string.IsNullOrEmpty(description) ? description : "Запуск задачи";

            var longTaskInfo = new LongTaskInfo
            {
                Description = taskDescription,
                Progress = taskDescription,
                Polling = polling
            };

            var id = longTaskInfo.Id;

            var cts = new CancellationTokenSource();

            // The task is made unstarted, added, then started, so its RemoveTask always comes
            // after AddTask. Its result is the inner task of the async lambda; the stored Task
            // ends at the lambda's first await and does not track the whole job.
            var task = new Task<Task>(async () =>
             {
                 try
                 {
                     // The scope lives until the awaited action finishes, so scoped services stay
                     // valid for the whole job.
                     using(var scope = ServiceScopeFactory.CreateScope())
                     {
                         var service = scope.ServiceProvider.GetRequiredService<T>();
                         await action(service, longTaskInfo, cts);
                     }
                 }
                 catch (Exception e)
                 {
                     Logger.LogError(e, "Ошибка при выполнении длительной задачи.");
                 }
                 finally
                 {
                     RemoveTask(id);
                 }
             }, cts.Token);

            AddTask(longTaskInfo.Id, task, cts);
            task.Start();

            return longTaskInfo;
        }

        /// <summary>
        /// Works like the generic overload but creates no DI scope. The action receives only the
        /// task info and its token source.
        /// </summary>
        public LongTaskInfo Execute(Func<LongTaskInfo, CancellationTokenSource, Task> action, string description = null, bool polling = false)
        {
            var taskDescription = !string.IsNullOrEmpty(description) ? description : "Запуск задачи";

            var longTaskInfo = new LongTaskInfo
            {
                Description = taskDescription,
                Progress = taskDescription,
                Polling = polling
            };

            var id = longTaskInfo.Id;

            var cts = new CancellationTokenSource();

            var task = new Task<Task>(async () =>
            {
                try
                {
                    await action(longTaskInfo, cts);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Ошибка при выполнении длительной задачи.");
                }
                finally
                {
                    RemoveTask(id);
                }
            }, cts.Token);

            AddTask(longTaskInfo.Id, task, cts);
            task.Start();

            return longTaskInfo;
        }

        /// <summary>
        /// After Cancel, the job's own RemoveTask in finally finds no entry and writes the failure
        /// log message.
        /// </summary>
        public void Cancel(string id)
        {
            RemoveTask(id, true);
        }

        private void AddTask(string longTaskId, Task task, CancellationTokenSource cts)
        {
            // TryAdd fails if the ID is already present. The caller still starts the task, which
            // then runs untracked.
            if(Tasks.TryAdd(longTaskId, Tuple.Create(task, cts)))
            {
                Logger.LogInformation($"Задача {longTaskId} добавлена");
            } else
            {
                Logger.LogError($"Не удалось добавить задачу {longTaskId}");
            }
        }

        private void RemoveTask(string longTaskId, bool cancel = false)
        {
            if(Tasks.TryRemove(longTaskId, out var result))
            {
                // The token is cancelled only on the Cancel path, and only when the entry was
                // still present.
                if (cancel)
                    result.Item2.Cancel();
                Logger.LogInformation($"Задача {longTaskId} удалена");
            } else
            {
                Logger.LogError($"Не удалось удалить задачу {longTaskId}");
            }
        }
    }
}
