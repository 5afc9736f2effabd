using System;

namespace Allabex.WCF.Common
{
    /// <summary>
    /// Параметры подключения к службе.
    /// </summary>
    public class ConnectionParams
    {
        public ConnectionParams(ServiceAddress address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        /// <summary>
        /// Адрес службы и учётная запись для входа.
        /// </summary>
        public ServiceAddress Address { get; }
    }
}
