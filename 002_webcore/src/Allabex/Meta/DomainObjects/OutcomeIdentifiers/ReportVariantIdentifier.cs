namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Отчёт (код запроса), для которого ищутся варианты или базы данных печати.
    /// </summary>
    public class ReportVariantIdentifier
    {
        /// <summary>Код запроса отчёта; пусто — любой.</summary>
        public string SqueryCode { get; set; }
    }
}
