using CacheManager.Core;

namespace Allabex.Core.DomainObjects.Caching
{
    /// <summary>
    /// Создаёт асинхронные менеджеры кэша выбранного в настройках вида.
    /// </summary>
    public interface IAsyncCacheFactory
    {
        IAsyncCacheManager<T> Create<T>();
    }

    /// <summary>
    /// Создаёт синхронные менеджеры кэша выбранного в настройках вида.
    /// </summary>
    public interface ICacheFactory
    {
    }
}
