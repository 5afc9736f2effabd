namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор результата, который загружает адаптер или модель.
    /// </summary>
    public interface IOutcomeIdentifier
    {
    }
}
