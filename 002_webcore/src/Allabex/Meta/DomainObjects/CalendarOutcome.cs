using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Производственный календарь по годам.
    /// </summary>
    public class CalendarOutcome : IOutcome
    {
        public CalendarYears Years { get; set; } = new CalendarYears();
    }

    /// <summary>
    /// Годы календаря.
    /// </summary>
    public class CalendarYears
    {
        public List<CalendarYear> Years { get; set; } = new List<CalendarYear>();
    }

    /// <summary>
    /// Год календаря: число рабочих, выходных и праздничных дней.
    /// </summary>
    public class CalendarYear
    {
        public int Year { get; set; }

        public int WorkDays { get; set; }

        public int DaysOff { get; set; }

        public int Holidays { get; set; }
    }
}
