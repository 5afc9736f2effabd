/*
 * Reads and writes the working period of the connected database user in dbo.business_period. The
 * user is never passed as a value: every statement embeds CURRENT_USER, so the database resolves
 * the uid from the connection's login. LoadOutcomeAsync returns the stored dates, or today's month
 * computed by BusinessPeriodOutcome.UpdateDates when no row exists, and fills the period choice
 * list from the NASTR_SHOW_DOC_SPISOK setting. SaveBusinessPeriodAsync validates its input and
 * upserts the user's single row. GetWorkDateAsync reads only the work date.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Рабочий период пользователя подключения (dbo.business_period).
    /// </summary>
    public class BusinessPeriodAdapter : IAdapter
    {
        /// <summary>
        /// This is an SQL fragment, not a value: it is concatenated into statements so the database
        /// picks the user of the current connection.
        /// </summary>
        private const string CURRENT_USER = "dbo.user_id(current_user::text)";

        /// <summary>
        /// Рабочий период пользователя; если он не сохранён — текущий месяц вокруг сегодняшней даты.
        /// Варианты выбора периода — из настройки NASTR_SHOW_DOC_SPISOK.CASE_VALUE.
        /// </summary>
        public async Task<BusinessPeriodOutcome> LoadOutcomeAsync(CommandArguments args, BusinessPeriodIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // The timestamp casts let the columns be unboxed directly with the (DateTime) casts
            // below.
            var rows = await AdapterSql.TableAsync(args,
                "SELECT work_date::timestamp AS work_date, begin_date::timestamp AS begin_date, end_date::timestamp AS end_date, is_change_date, selected_period " +
                "FROM dbo.business_period WHERE uid = " + CURRENT_USER,
                cancellationToken);

            // DefaultOrder maps each SelectListPeriod value to a one-letter code, and it is set
            // whether or not a period is stored.
            var outcome = new BusinessPeriodOutcome { SelectListOrder = DefaultOrder() };
            if (rows.Rows.Count > 0)
            {
                // Only the first row is read, and the casts below need non-null values in all five
                // columns.
                var row = rows.Rows[0];
                outcome.CurrentDate = (DateTime)row["work_date"];
                outcome.BeginDate = (DateTime)row["begin_date"];
                outcome.EndDate = (DateTime)row["end_date"];
                outcome.IsChangeDate = (bool)row["is_change_date"];
                // The integer is cast to the enum without a range check here;
                // SaveBusinessPeriodAsync writes only defined values.
                outcome.SelectedPeriod = (SelectListPeriod)Convert.ToInt32(row["selected_period"]);
            }
            else
            {
                // begin and end serve only as out slots for UpdateDates, which fills in the month
                // bounds around today.
                var begin = DateTime.MinValue;
                var end = DateTime.MinValue;
                outcome.CurrentDate = DateTime.Today;
                outcome.SelectedPeriod = SelectListPeriod.Month;
                outcome.UpdateDates(SelectListPeriod.Month, outcome.CurrentDate, ref begin, ref end);
                outcome.BeginDate = begin;
                outcome.EndDate = end;
            }

            // Rows for uid 0 and for the current user both match, and ORDER BY uid DESC takes the
            // one with the larger uid, which is the user's own row when its uid is above 0.
            var caseValue = await AdapterSql.ScalarAsync(args,
                "SELECT value FROM dbo.user_nastr WHERE uid IN (0, " + CURRENT_USER + ") AND obj_code = 'NASTR_SHOW_DOC_SPISOK' AND sname = 'CASE_VALUE' " +
                "ORDER BY uid DESC LIMIT 1", cancellationToken) as string;
            // The first two characters are dropped and the rest is split on '#', with keys
            // starting at 1. For example, "XXDay#Week" gives {1: Day, 2: Week}. A value of exactly
            // two characters gives one empty name under key 1.
            if (caseValue != null && caseValue.Length >= 2)
            {
                var names = caseValue.Remove(0, 2).Split('#');
                for (var i = 0; i < names.Length; i++)
                {
                    outcome.SelectList.Add(i + 1, names[i]);
                }
            }

            return outcome;
        }

        /// <summary>
        /// Сохраняет рабочий период пользователя подключения.
        /// </summary>
        /// <exception cref="SoftException">Начало периода позже его конца или вид периода неизвестен.</exception>
        public async Task<QueryResult> SaveBusinessPeriodAsync(CommandArguments args, DateTime current, DateTime begin, DateTime end, bool? isChangeDate,
            int selectedPeriod, SerializableDictionary<int, string> selectList, SerializableDictionary<int, string> selectListOrder,
            CancellationToken cancellationToken = default)
        {
            // Only the date parts are compared and stored, so times of day are ignored, and equal
            // dates pass.
            if (begin.Date > end.Date)
            {
                throw new SoftException($"Начало периода ({begin:dd.MM.yyyy}) позже его окончания ({end:dd.MM.yyyy}).");
            }

            // selectedPeriod must be a defined SelectListPeriod value and, when a non-empty choice
            // list is given, also one of its keys.
            if (!System.Enum.IsDefined(typeof(SelectListPeriod), selectedPeriod) || (selectList != null && selectList.Count > 0 && !selectList.ContainsKey(selectedPeriod)))
            {
                throw new SoftException($"Неизвестный вид периода: {selectedPeriod}.");
            }

            // This is an upsert on uid: the first save inserts the row and later saves overwrite
            // all five values. A null isChangeDate is stored as false.
            await AdapterSql.ExecuteAsync(args,
                "INSERT INTO dbo.business_period (uid, work_date, begin_date, end_date, is_change_date, selected_period) " +
                "VALUES (" + CURRENT_USER + ", $1, $2, $3, $4, $5) ON CONFLICT (uid) DO UPDATE SET work_date = EXCLUDED.work_date, " +
                "begin_date = EXCLUDED.begin_date, end_date = EXCLUDED.end_date, is_change_date = EXCLUDED.is_change_date, " +
                "selected_period = EXCLUDED.selected_period",
                cancellationToken, current.Date, begin.Date, end.Date, isChangeDate ?? false, selectedPeriod);

            // The returned count is always 0.
            return new QueryResult(0);
        }

        /// <summary>
        /// Рабочая дата пользователя подключения; если период не сохранён — сегодня.
        /// </summary>
        public async Task<DateTime> GetWorkDateAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // A missing row yields null, which becomes today.
            var date = await AdapterSql.ScalarAsync(args, "SELECT work_date::timestamp FROM dbo.business_period WHERE uid = " + CURRENT_USER, cancellationToken);
            return date == null ? DateTime.Today : (DateTime)date;
        }

        private static SerializableDictionary<int, string> DefaultOrder()
        {
            return new SerializableDictionary<int, string>
            {
                { (int)SelectListPeriod.Day, "d" },
                { (int)SelectListPeriod.Week, "w" },
                { (int)SelectListPeriod.Month, "m" },
                { (int)SelectListPeriod.Quarter, "q" },
                { (int)SelectListPeriod.Year, "y" },
                { (int)SelectListPeriod.Custom, "p" }
            };
        }
    }
}
