namespace Allabex.Core.Data
{
    /// <summary>
    /// Идентификатор результата: что загружает адаптер или модель.
    /// </summary>
    public interface IOutcomeIdentifier
    {
    }
}
