using Allabex.Core.DomainObjects.ReportManager.Enums;

namespace Allabex.Reports.Client
{
    /// <summary>
    /// Настройки сервиса отчётов.
    /// </summary>
    public class ReportsServiceSettings
    {
        /// <summary>
        /// Режим печати.
        /// </summary>
        public PrintMode Mode { get; set; }
    }
}
