namespace Allabex.Core.DomainObjects.ReportManager.Enums
{
    /// <summary>
    /// Вид задания на печать: отчёт или импорт данных.
    /// </summary>
    public enum PrintTypeEnum
    {
        Report,
        Impt
    }
}
