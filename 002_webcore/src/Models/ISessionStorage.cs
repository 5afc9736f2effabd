using System.Threading.Tasks;

namespace web_core.Models
{
    /// <summary>
    /// Сессионное хранилище клиента: объекты (источники данных, состояния задач, кэши списков)
    /// хранятся под ключом в пределах идентификатора клиента (clientId).
    /// </summary>
    public interface ISessionStorage
    {
        #region Синхронный интерфейс

        /// <summary>
        /// Объект под ключом, или null, если его нет.
        /// </summary>
        object Get(string clientId, string key);

        /// <summary>
        /// Объект под ключом, приведённый к типу <typeparamref name="T"/>, или null, если его нет.
        /// </summary>
        T Get<T>(string clientId, string key) where T : class;

        /// <summary>
        /// Кладёт объект под ключ, заменяя прежний.
        /// </summary>
        void Put(string clientId, string key, object obj);

        /// <summary>
        /// Есть ли объект под ключом.
        /// </summary>
        bool ContainsKey(string clientId, string key);

        /// <summary>
        /// Удаляет объект под ключом; false, если его не было.
        /// </summary>
        bool Remove(string clientId, string key);

        #endregion

        #region Асинхронный интерфейс

        /// <summary>
        /// Объект под ключом, или null, если его нет.
        /// </summary>
        Task<object> GetAsync(string clientId, string key);

        /// <summary>
        /// Объект под ключом, приведённый к типу <typeparamref name="T"/>, или null, если его нет.
        /// </summary>
        Task<T> GetAsync<T>(string clientId, string key) where T : class;

        /// <summary>
        /// Кладёт объект под ключ, заменяя прежний.
        /// </summary>
        Task PutAsync(string clientId, string key, object obj);

        /// <summary>
        /// Есть ли объект под ключом.
        /// </summary>
        Task<bool> ContainsKeyAsync(string clientId, string key);

        /// <summary>
        /// Удаляет объект под ключом; false, если его не было.
        /// </summary>
        Task<bool> RemoveAsync(string clientId, string key);

        #endregion
    }
}
