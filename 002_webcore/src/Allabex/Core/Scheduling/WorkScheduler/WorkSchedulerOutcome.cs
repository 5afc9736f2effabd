using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Core.Scheduling.WorkScheduler
{
    /// <summary>
    /// События рабочего календаря.
    /// </summary>
    public class WorkSchedulerOutcome : IOutcome
    {
        /// <summary>
        /// The list starts out empty, so callers can add events without a null check.
        /// </summary>
        public List<WorkEvent> Events { get; set; } = new List<WorkEvent>();
    }
}
