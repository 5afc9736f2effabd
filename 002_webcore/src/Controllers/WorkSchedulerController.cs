/*
 * Loads and saves work scheduler events through the adapter, and each call builds its own command
 * arguments with CreateCommandArguments. LoadOutcome requests the outcome with a new
 * WorkSchedulerIdentifier. Save hands the updated and removed event arrays to SaveChangesAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects;
using Allabex.Core.Scheduling.WorkScheduler;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace web_core.Controllers
{
    /// <summary>
    ///   Реализует контроллер индивидуальных объектов WorkScheduler
    /// </summary>
    public class WorkSchedulerController : BaseController<WorkSchedulerController, WorkSchedulerAdapter>
    {
        public WorkSchedulerController(WorkSchedulerAdapter outcomeAdapter, ILogger<BaseController<WorkSchedulerController, WorkSchedulerAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }


		public async Task<object> LoadOutcome(CancellationToken cancelToken = default)
        {
            return await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(), new WorkSchedulerIdentifier(), cancelToken);
        }
        
        public async Task<object> Save(WorkEvent[] updated, WorkEvent[] removed, CancellationToken cancelToken = default)
        {
            // The updated events go first and the removed events second, so the adapter must read
            // the arguments in that order. Neither array is checked here.
            CommandArguments args = CreateCommandArguments(updated, removed);
            return await OutcomeAdapter.SaveChangesAsync(args, cancelToken);
        }
    }
}
