// Stand-in for CacheManager.Core.IAsyncCacheManager<TCacheValue> (the asynchronous cache manager of the
// CacheManager.Core library as the platform uses it; no registry serves that API). What its callers,
// NoSqlSessionStorage and NoSqlUserSessionStorage, use: lazy initialization, then get, put, exists and
// remove of a value under a key inside a region.
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// Асинхронный менеджер кэша: значения хранятся под ключом внутри региона.
    /// </summary>
    /// <typeparam name="TCacheValue">Тип хранимых значений.</typeparam>
    public interface IAsyncCacheManager<TCacheValue>
    {
        /// <summary>
        /// Кэш готов к работе: <see cref="InitializeAsync"/> уже выполнен.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Готовит кэш к работе (подключение к хранилищу). Повторный вызов ничего не меняет.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Значение под ключом в регионе, или значение по умолчанию, если его нет.
        /// </summary>
        Task<TCacheValue> GetAsync(string key, string region);

        /// <summary>
        /// Кладёт значение под ключ в регионе, заменяя прежнее.
        /// </summary>
        Task PutAsync(string key, string region, TCacheValue value);

        /// <summary>
        /// Есть ли значение под ключом в регионе.
        /// </summary>
        Task<bool> ExistsAsync(string key, string region);

        /// <summary>
        /// Удаляет значение под ключом в регионе; false, если его не было.
        /// </summary>
        Task<bool> RemoveAsync(string key, string region);
    }
}
