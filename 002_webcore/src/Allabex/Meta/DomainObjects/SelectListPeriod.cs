namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Как выбран рабочий период вокруг рабочей даты; значения совпадают с номерами вариантов настройки
    /// NASTR_SHOW_DOC_SPISOK.CASE_VALUE.
    /// </summary>
    public enum SelectListPeriod
    {
        Day = 1,
        Week = 2,
        Month = 3,
        Quarter = 4,
        Year = 5,
        /// <summary>Период задан датами.</summary>
        Custom = 6
    }
}
