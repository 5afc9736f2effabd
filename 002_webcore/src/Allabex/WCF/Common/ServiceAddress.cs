using System;

namespace Allabex.WCF.Common
{
    /// <summary>
    /// Адрес службы с учётной записью (базовая проверка подлинности HTTP, если задан пароль).
    /// </summary>
    public class ServiceAddress
    {
        public ServiceAddress(Uri uri)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        public Uri Uri { get; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Адрес без учётной записи.
        /// </summary>
        public override string ToString()
        {
            return Uri.ToString();
        }
    }
}
