namespace Allabex.Core.DomainObjects.Abstract.Adapters
{
    /// <summary>
    /// Адаптер доступа к данным, который сессия пользователя получает из контейнера.
    /// </summary>
    public interface IAdapter
    {
    }
}
