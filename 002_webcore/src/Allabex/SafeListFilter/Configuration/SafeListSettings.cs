using System.Collections.Generic;

namespace Allabex.SafeListFilter.Configuration
{
    /// <summary>
    /// Настройки списка разрешённых адресов (раздел SafeListSettings).
    /// </summary>
    public class SafeListSettings
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// Разрешённые адреса: IP-адрес или сеть в виде адрес/длина префикса.
        /// </summary>
        public List<string> Addresses { get; set; } = new List<string>();
    }
}
