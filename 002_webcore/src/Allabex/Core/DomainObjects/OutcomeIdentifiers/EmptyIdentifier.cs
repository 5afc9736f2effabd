namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор загрузки без параметров.
    /// </summary>
    public class EmptyIdentifier : IOutcomeIdentifier
    {
    }
}
