using System;
using System.Threading.Tasks;

namespace web_core
{
    /// <summary>
    /// Хранилище пользовательских сессий: сессия хранится под идентификатором клиента (clientId).
    /// </summary>
    public interface IUserSessionStorage
    {
        /// <summary>
        /// Сессия клиента, или null, если её нет.
        /// </summary>
        UserSession Get(String clientId);

        /// <summary>
        /// Сохраняет сессию клиента, заменяя прежнюю.
        /// </summary>
        void PutOrUpdate(String clientId, UserSession user);

        /// <summary>
        /// Удаляет сессию клиента.
        /// </summary>
        void Remove(String clientId);

        /// <summary>
        /// Сессия клиента, или null, если её нет.
        /// </summary>
        Task<UserSession> GetAsync(String clientId);

        /// <summary>
        /// Сохраняет сессию клиента, заменяя прежнюю.
        /// </summary>
        Task PutOrUpdateAsync(String clientId, UserSession user);

        /// <summary>
        /// Удаляет сессию клиента.
        /// </summary>
        Task RemoveAsync(String clientId);
    }
}
