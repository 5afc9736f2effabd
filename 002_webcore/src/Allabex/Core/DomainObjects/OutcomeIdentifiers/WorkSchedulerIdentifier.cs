namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Рабочий календарь целиком.
    /// </summary>
    public class WorkSchedulerIdentifier
    {
    }
}
