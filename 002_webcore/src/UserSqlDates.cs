/*
 * Keeps a user's business-period dates (current date, begin and end of the range, selected period
 * and the change flag) by caching one BusinessPeriodOutcome obtained through a
 * BusinessPeriodAdapter. The date properties read straight from that cached outcome, so LoadDates,
 * GetBusinessPeriodAsync, InitDatesAsync or SaveBuisnessPeriod must have set it first.
 * InitDatesAsync forces a reload and, when the change flag is set, moves the current date to
 * today, recomputes the range for the selected period and saves it back. The select list and its
 * order come from the loaded outcome when there is one, otherwise from a settings value and a
 * fixed table.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

// ReSharper disable CheckNamespace
namespace web_core
{
    [Serializable]
    public class UserSqlDates
    {
        private UserSession m_userSession;
        private readonly SettingsAdapter m_settingsAdapter;
        private readonly BusinessPeriodAdapter m_buisnessPeriodAdapter;
        private readonly CommandArguments m_CommandArguments;
        /// <summary>
        /// Cached server outcome, null until a load or save sets it; every date property
        /// dereferences it.
        /// </summary>
        private BusinessPeriodOutcome datesOutcome;

        // переменные для сохрание параметров
        public DateTime CurrentDate => datesOutcome.CurrentDate;
        public DateTime BeginDate => datesOutcome.BeginDate;
        public DateTime EndDate => datesOutcome.EndDate;
        public SelectListPeriod SelectedPeriod => datesOutcome.SelectedPeriod;
        public bool IsChangeDate => datesOutcome.IsChangeDate;

        /// <summary>
        /// Without an explicit business-period adapter, one is taken from the session. The shared
        /// command arguments serve the settings and work-date calls, while load and save build
        /// fresh ones.
        /// </summary>
        public UserSqlDates(UserSession user, SettingsAdapter adapter, BusinessPeriodAdapter businessPeriodAdapter = null)
        {
            m_userSession = user;
            m_settingsAdapter = adapter;
            m_buisnessPeriodAdapter = businessPeriodAdapter ?? m_userSession.GetAdapter<BusinessPeriodAdapter>();
            m_CommandArguments = new CommandArguments(m_userSession.DataSource);
        }

        private SerializableDictionary<int, string> m_selectListOrder;
        public SerializableDictionary<int, string> SelectListOrder
        {
            get
            {
                // Before any outcome exists, a fixed map from each period enum value to a
                // one-letter code is built once and reused on later reads.
                return datesOutcome != null ? datesOutcome.SelectListOrder :
                       (m_selectListOrder ??= new SerializableDictionary<int, string>()
                       {
                           {
                               (int) SelectListPeriod.Day, "d"
                           },
                           {
                               (int) SelectListPeriod.Week, "w"
                           },
                           {
                               (int) SelectListPeriod.Month, "m"
                           },
                           {
                               (int) SelectListPeriod.Quarter, "q"
                           },
                           {
                               (int) SelectListPeriod.Year, "y"
                           },
                           {
                               (int) SelectListPeriod.Custom, "p"
                           }
                       });
            }
        }

        public async Task<SerializableDictionary<int, string>> GetSelectedList(CancellationToken cancellationToken = default)
        {
            if (datesOutcome != null)
                return datesOutcome.SelectList;
            // The setting is read only when no outcome is cached, so a loaded outcome always takes
            // precedence over the stored setting.
            var selectList = await m_settingsAdapter
                .GetValueAsync(m_CommandArguments, null, "NASTR_SHOW_DOC_SPISOK", "CASE_VALUE", cancellationToken: cancellationToken).ConfigureAwait(false);
            // The first two characters are dropped and the rest is split on '#'. For example, a
            // value whose text after those two characters is "a#b#c" yields {1:"a", 2:"b", 3:"c"}.
            // A value shorter than two characters makes Remove throw.
            selectList = selectList.Remove(0, 2);
            var selectListArray = selectList.Split('#');

            var selectListDict = new SerializableDictionary<int, string>();
            for (var i = 0; i < selectListArray.Length; i++)
            {
                // Keys are consecutive and start at 1. Adjacent '#' characters produce empty
                // entries, which are kept.
                selectListDict.Add(i + 1, selectListArray[i]);
            }
            return selectListDict;
        }

        /// <summary>
        /// Загрузка параметров с сервера
        /// </summary>
        /// <param name="force">True - загружает данные с сервера принудительно, false - если переменные не пустые, то берет из них</param>
        /// <param name="cancellationToken"></param>
        public async Task LoadDates(bool force, CancellationToken cancellationToken = default)
        {
            // Without force, an existing outcome is reused. A new load replaces whatever was
            // cached, including one built by SaveBuisnessPeriod.
            if (force || datesOutcome == null)
                datesOutcome = await m_buisnessPeriodAdapter.LoadOutcomeAsync(new CommandArguments(m_userSession.DataSource),
                    new BusinessPeriodIdentifier(), cancellationToken);
        }

        /// <summary>
        /// Сохранить параметры бизнес даты
        /// </summary>
        /// <param name="currentDate"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="isChangeDate"></param>
        /// <param name="selectedPeriod"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<QueryResult> SaveBuisnessPeriod(DateTime currentDate, DateTime beginDate, DateTime endDate,
            bool? isChangeDate, int selectedPeriod, CancellationToken cancellationToken = default)
        {
            // The list and order are gathered before saving, from the outcome when cached, else
            // from settings and the fixed map.
            var selectedList = await GetSelectedList(cancellationToken);
            var selectListOrder = SelectListOrder;

            var result = await m_buisnessPeriodAdapter.SaveBusinessPeriodAsync(new CommandArguments(m_userSession.DataSource), currentDate, beginDate, endDate,
                isChangeDate, selectedPeriod, selectedList, selectListOrder, cancellationToken);

            // The cache is filled only when empty; an already cached outcome is left untouched by
            // this call. A null change flag is stored as false.
            datesOutcome ??= new BusinessPeriodOutcome()
            {
                BeginDate = beginDate,
                EndDate = endDate,
                CurrentDate = currentDate,
                IsChangeDate = isChangeDate.GetValueOrDefault(),
                SelectedPeriod = (SelectListPeriod)selectedPeriod,
                SelectListOrder = selectListOrder
            };

            return result;
        }

        /// <summary>
        /// Инициализация дат, устанавливает текущую дату, если IsChangeDate=true
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task InitDatesAsync(CancellationToken cancellationToken = default)
        {
            await LoadDates(true, cancellationToken);

            // When the flag is off, the loaded dates stand and nothing is saved.
            if (!datesOutcome.IsChangeDate)
                return;

            datesOutcome.CurrentDate = DateTime.Now.Date;

            var beginDate = datesOutcome.BeginDate;
            var endDate = datesOutcome.EndDate;
            
            // UpdateDates writes the range for the selected period around today into the two
            // locals.
            datesOutcome.UpdateDates(datesOutcome.SelectedPeriod, datesOutcome.CurrentDate, ref beginDate, ref endDate);

            if (datesOutcome.BeginDate != beginDate || datesOutcome.EndDate != endDate)
            {
                datesOutcome.BeginDate = beginDate;
                datesOutcome.EndDate = endDate;
            }

            // The save runs even when the range did not change, so the new current date is always
            // persisted.
            await SaveBuisnessPeriod(datesOutcome.CurrentDate, datesOutcome.BeginDate, datesOutcome.EndDate, datesOutcome.IsChangeDate, (int)datesOutcome.SelectedPeriod, cancellationToken);
        }

        private async Task<DateTime> GetWorkDateAsync(CancellationToken cancellationToken = default)
        {
            return await m_buisnessPeriodAdapter.GetWorkDateAsync(m_CommandArguments, cancellationToken: cancellationToken);
        }

        public async Task<BusinessPeriodOutcome> GetBusinessPeriodAsync(CancellationToken cancellationToken = default)
        {
            // Always forces a reload, so each call goes to the server.
            await LoadDates(true, cancellationToken);

            return datesOutcome;
        }

        /// <summary>
        /// Blocks the calling thread on the forced reload at every read of this property.
        /// </summary>
        public BusinessPeriodOutcome BusinessPeriod => GetBusinessPeriodAsync().GetAwaiter().GetResult();
    }
}
