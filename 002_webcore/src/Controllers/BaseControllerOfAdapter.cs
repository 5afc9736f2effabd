using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    /// <summary>
    /// Controller that works through one outcome adapter, given by the container in its constructor.
    /// The logger's category is this base type, so the one-parameter base gets it as its own logger.
    /// </summary>
    public abstract class BaseController<TDerivedController, TOutcomeAdapter> : BaseController<BaseController<TDerivedController, TOutcomeAdapter>>
        where TDerivedController : BaseController<TDerivedController, TOutcomeAdapter>
        where TOutcomeAdapter : class
    {
        /// <summary>
        /// The adapter the controller's actions read and write through.
        /// </summary>
        protected TOutcomeAdapter OutcomeAdapter { get; }

        protected BaseController(TOutcomeAdapter outcomeAdapter,
            ILogger<BaseController<TDerivedController, TOutcomeAdapter>> logger,
            IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
            OutcomeAdapter = outcomeAdapter;
        }
    }
}
