namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Рабочий период пользователя подключения.
    /// </summary>
    public class BusinessPeriodIdentifier
    {
    }
}
