/*
 * Reads and writes work calendar events in dbo.work_event. LoadOutcomeAsync maps every row to a
 * WorkEvent, ordered by start date and then by link. SaveChangesAsync first checks all changed
 * events and returns an error result before any database work if one fails. Only then does it run
 * the deletes followed by the inserts and updates inside a single AdapterSql.InTransactionAsync
 * call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Scheduling.WorkScheduler;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Рабочий календарь (dbo.work_event).
    /// </summary>
    public class WorkSchedulerAdapter : IAdapter
    {
        /// <summary>
        /// События календаря по дате начала.
        /// </summary>
        public async Task<WorkSchedulerOutcome> LoadOutcomeAsync(CommandArguments args, WorkSchedulerIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // The direct casts in the mapping below expect non-null start_date, end_date, all_day
            // and is_holiday; only note may be null.
            var rows = await AdapterSql.TableAsync(args,
                "SELECT link, title, start_date, end_date, all_day, is_holiday, note FROM dbo.work_event ORDER BY start_date, link", cancellationToken);
            return new WorkSchedulerOutcome
            {
                Events = rows.Rows.Cast<DataRow>().Select(row => new WorkEvent
                {
                    Id = Convert.ToInt32(row["link"]),
                    Title = Convert.ToString(row["title"]),
                    StartDate = (DateTime)row["start_date"],
                    EndDate = (DateTime)row["end_date"],
                    AllDay = (bool)row["all_day"],
                    IsHoliday = (bool)row["is_holiday"],
                    Note = row["note"] as string
                }).ToList()
            };
        }

        /// <summary>
        /// Сохраняет изменения календаря одной транзакцией. Аргументы: [WorkEvent[] изменённые (Id 0 или меньше —
        /// новые), WorkEvent[] удалённые]. Событие без названия или с концом раньше начала не сохраняется, и тогда
        /// не сохраняется ничего.
        /// </summary>
        public async Task<SaveResult> SaveChangesAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // If the argument is missing or is not a WorkEvent sequence, the result is an empty
            // list, and null entries are dropped. For example, Arguments of length 1 gives an
            // empty removed list.
            var updated = (args.Arguments?.Length > 0 ? args.Arguments[0] as IEnumerable<WorkEvent> : null)?.Where(e => e != null).ToList() ?? new List<WorkEvent>();
            var removed = (args.Arguments?.Length > 1 ? args.Arguments[1] as IEnumerable<WorkEvent> : null)?.Where(e => e != null).ToList() ?? new List<WorkEvent>();

            // Validation stops at the first invalid event, and nothing has been written at that
            // point.
            foreach (var workEvent in updated)
            {
                if (string.IsNullOrWhiteSpace(workEvent.Title))
                {
                    return new SaveResult(true, "У события календаря нет названия.");
                }

                // An event whose end equals its start passes this check.
                if (workEvent.EndDate < workEvent.StartDate)
                {
                    return new SaveResult(true, $"Событие «{workEvent.Title}» заканчивается раньше, чем начинается.");
                }
            }

            await AdapterSql.InTransactionAsync(args, async session =>
            {
                // Removed events with Id 0 or less are skipped because they were never stored.
                foreach (var workEvent in removed.Where(e => e.Id > 0))
                {
                    // Deletes run before the updates. An Id present in both lists is therefore
                    // deleted first, and its later UPDATE then matches no row.
                    await session.ExecuteAsync("DELETE FROM dbo.work_event WHERE link = $1", workEvent.Id);
                }

                foreach (var workEvent in updated)
                {
                    // This array holds parameters $1 to $6 in column order and is shared by both
                    // statements; the title is trimmed before it is stored.
                    var values = new object[] { workEvent.Title.Trim(), workEvent.StartDate, workEvent.EndDate, workEvent.AllDay, workEvent.IsHoliday, workEvent.Note };
                    if (workEvent.Id > 0)
                    {
                        // Append adds the Id as parameter $7, so an event with Id 12 sends seven
                        // values.
                        await session.ExecuteAsync("UPDATE dbo.work_event SET title = $1, start_date = $2, end_date = $3, all_day = $4, is_holiday = $5, " +
                                                   "note = $6 WHERE link = $7", values.Append(workEvent.Id).ToArray());
                    }
                    else
                    {
                        // The link column is not supplied for new events (Id 0 or negative).
                        await session.ExecuteAsync("INSERT INTO dbo.work_event (title, start_date, end_date, all_day, is_holiday, note) " +
                                                   "VALUES ($1, $2, $3, $4, $5, $6)", values);
                    }
                }

                return true;
            }, cancellationToken);

            // This is reached only after the transaction call returns without throwing.
            return new SaveResult();
        }
    }
}
