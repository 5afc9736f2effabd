/*
 * Summarises the production calendar by year. A day stored in dbo.calendar_day carries its own
 * type (0 work, 2 holiday, anything else a day off), and a day not stored falls back to the
 * ordinary week. Only years with at least one stored day are reported, and each one is walked day
 * by day from January 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Производственный календарь (dbo.calendar_day: дни, отличные от обычной недели).
    /// </summary>
    public class CalendarAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Годы, для которых в календаре есть дни, с числом рабочих, выходных и праздничных дней:
        /// суббота и воскресенье — выходные, остальные — рабочие, если календарь не говорит иначе.
        /// </summary>
        public virtual async Task<CalendarOutcome> LoadOutcomeAsync(CommandArguments args, EmptyIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var table = await SelectAsync(args, "SELECT day, day_type FROM dbo.calendar_day ORDER BY day", cancellationToken);
            // The day column may arrive as DateOnly or as DateTime, and both become a midnight
            // DateTime key. A repeated day would make ToDictionary throw.
            var days = table.Rows.Cast<DataRow>().ToDictionary(row => row["day"] is DateOnly day ? day.ToDateTime(TimeOnly.MinValue) : ((DateTime)row["day"]).Date, row => Convert.ToInt32(row["day_type"]));
            var outcome = new CalendarOutcome();
            foreach (var year in days.Keys.Select(day => day.Year).Distinct().OrderBy(year => year))
            {
                var calendarYear = new CalendarYear { Year = year };
                // The loop ends once AddDays crosses into the next year, so a leap year gives 366
                // days.
                for (var day = new DateTime(year, 1, 1); day.Year == year; day = day.AddDays(1))
                {
                    // For example, a stored Saturday with type 0 counts as a work day, while an
                    // unstored Saturday gets 1 and counts as a day off.
                    var type = days.TryGetValue(day, out var dayType) ? dayType
                        : day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday ? 1 : 0;
                    if (type == 0)
                    {
                        calendarYear.WorkDays++;
                    }
                    else if (type == 2)
                    {
                        calendarYear.Holidays++;
                    }
                    else
                    {
                        // Every type other than 0 and 2, including 1, is counted here.
                        calendarYear.DaysOff++;
                    }
                }

                outcome.Years.Years.Add(calendarYear);
            }

            return outcome;
        }
    }
}
