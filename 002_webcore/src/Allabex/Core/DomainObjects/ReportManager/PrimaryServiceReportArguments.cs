namespace Allabex.Core.DomainObjects.ReportManager
{
    /// <summary>
    /// Аргументы передачи файла отчёта в сервис первичных документов (архив).
    /// </summary>
    public class PrimaryServiceReportArguments
    {
    }
}
