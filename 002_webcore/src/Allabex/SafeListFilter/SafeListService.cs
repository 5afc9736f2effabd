using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.SafeListFilter.Configuration;
using Allabex.SafeListFilter.Interfaces;
using Microsoft.Extensions.Options;

namespace Allabex.SafeListFilter
{
    /// <summary>
    /// Список разрешённых адресов из настроек.
    /// </summary>
    public class SafeListService : ISafeListService
    {
        private readonly SafeListSettings m_settings;

        public SafeListService(IOptions<SafeListSettings> options)
        {
            // A null options value falls back to default settings.
            m_settings = options.Value ?? new SafeListSettings();
        }

        public bool SafeListEnabled => m_settings.Enabled;

        public Task<bool> CheckByUserAsync(string ipAddress, ConnectionSettings connectionSettings, CancellationToken cancellationToken)
        {
            if (!IPAddress.TryParse(ipAddress, out var address))
            {
                // An unparsable client address is never allowed.
                return Task.FromResult(false);
            }

            // An entry without a prefix length means one host: /32 for an IPv4 client, /128 for
            // IPv6. Entries that fail to parse are skipped.
            return Task.FromResult(m_settings.Addresses.Any(entry => IPNetwork.TryParse(entry.Contains('/') ? entry : entry + (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "/128" : "/32"), out var network) && network.Contains(address)));
        }
    }
}
