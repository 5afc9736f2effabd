using System;
using Allabex.Core.Collections;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Рабочий период пользователя: рабочая дата, период вокруг неё и варианты выбора периода.
    /// </summary>
    public class BusinessPeriodOutcome : IOutcome
    {
        /// <summary>Рабочая дата.</summary>
        public DateTime CurrentDate { get; set; }

        public DateTime BeginDate { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>Как выбран период.</summary>
        public SelectListPeriod SelectedPeriod { get; set; }

        /// <summary>Переносить рабочую дату на сегодня каждое утро.</summary>
        public bool IsChangeDate { get; set; }

        /// <summary>Варианты выбора периода: номер — наименование.</summary>
        public SerializableDictionary<int, string> SelectList { get; set; } = new SerializableDictionary<int, string>();

        /// <summary>Коды вариантов выбора периода: номер — код (d, w, m, q, y, p).</summary>
        public SerializableDictionary<int, string> SelectListOrder { get; set; } = new SerializableDictionary<int, string>();

        /// <summary>
        /// Период вида <paramref name="period"/>, содержащий дату <paramref name="current"/>: день, неделя
        /// (с понедельника), месяц, квартал или год; для <see cref="SelectListPeriod.Custom"/> даты не меняются.
        /// </summary>
        public void UpdateDates(SelectListPeriod period, DateTime current, ref DateTime begin, ref DateTime end)
        {
            var day = current.Date;
            switch (period)
            {
                case SelectListPeriod.Day:
                    begin = day;
                    end = day;
                    break;
                case SelectListPeriod.Week:
                    begin = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                    end = begin.AddDays(6);
                    break;
                case SelectListPeriod.Month:
                    begin = new DateTime(day.Year, day.Month, 1);
                    end = begin.AddMonths(1).AddDays(-1);
                    break;
                case SelectListPeriod.Quarter:
                    begin = new DateTime(day.Year, (day.Month - 1) / 3 * 3 + 1, 1);
                    end = begin.AddMonths(3).AddDays(-1);
                    break;
                case SelectListPeriod.Year:
                    begin = new DateTime(day.Year, 1, 1);
                    end = new DateTime(day.Year, 12, 31);
                    break;
            }
        }
    }
}
