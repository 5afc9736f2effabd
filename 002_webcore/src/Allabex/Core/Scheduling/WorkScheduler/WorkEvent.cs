using System;

namespace Allabex.Core.Scheduling.WorkScheduler
{
    /// <summary>
    /// Событие рабочего календаря: праздник, перенесённый рабочий день или другое событие.
    /// </summary>
    public class WorkEvent
    {
        /// <summary>Ссылка на событие; 0 или меньше — новое.</summary>
        public int Id { get; set; }

        public string Title { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>Событие на весь день.</summary>
        public bool AllDay { get; set; } = true;

        /// <summary>Нерабочий (праздничный) день.</summary>
        public bool IsHoliday { get; set; }

        public string Note { get; set; }
    }
}
