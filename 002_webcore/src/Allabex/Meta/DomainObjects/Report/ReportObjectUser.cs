namespace Allabex.Meta.DomainObjects.Report
{
    /// <summary>
    /// Вариант отчёта пользователя, по которому открыт список.
    /// </summary>
    public class ReportObjectUser
    {
    }
}
