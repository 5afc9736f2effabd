using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;

namespace Allabex.SafeListFilter.Interfaces
{
    /// <summary>
    /// Проверка адреса пользователя по списку разрешённых адресов.
    /// </summary>
    public interface ISafeListService
    {
        bool SafeListEnabled { get; }

        Task<bool> CheckByUserAsync(string ipAddress, ConnectionSettings connectionSettings, CancellationToken cancellationToken);
    }
}
