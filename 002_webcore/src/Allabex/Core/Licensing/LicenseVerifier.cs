using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;

namespace Allabex.Core.Licensing
{
    /// <summary>
    /// Решение о лицензии для вызова к базе данных. Режимы сборки Release
    /// (<see cref="LicensingMode.DEFAULT"/>, <see cref="LicensingMode.Http"/>,
    /// <see cref="LicensingMode.Kernel"/>) спрашивают службу лицензирования;
    /// <see cref="LicensingMode.Any"/> проверяется так же, как режим приложения; остальные режимы
    /// проверку пропускают.
    /// </summary>
    public static class LicenseVerifier
    {
        private static readonly object m_sync = new object();
        private static HttpLicensingClient m_settingsClient;
        private static string m_settingsClientUrl;

        /// <summary>
        /// Клиент, зарегистрированный AddHttpLicensingClient; без него — клиент по адресу
        /// SystemSettings.LicensingService.
        /// </summary>
        internal static HttpLicensingClient Client { get; set; }

        /// <summary>
        /// Требует ли режим проверки лицензии.
        /// </summary>
        public static bool RequiresCheck(LicensingMode mode)
        {
            if (mode == LicensingMode.Any)
            {
                mode = ApplicationContext.Current?.LicensingMode ?? LicensingMode.DEFAULT;
            }

            return mode == LicensingMode.DEFAULT || mode == LicensingMode.Http || mode == LicensingMode.Kernel;
        }

        /// <summary>
        /// Проверяет лицензию вызова, если её требует режим вызова.
        /// </summary>
        /// <exception cref="LicenseException">Служба лицензирования не разрешила вызов или недоступна.</exception>
        public static async Task VerifyAsync(CommandArguments args, CancellationToken cancellationToken)
        {
            if (!RequiresCheck(args.LicensingMode))
            {
                return;
            }

            var client = Client ?? GetSettingsClient();
            if (client == null)
            {
                throw new LicenseException("Нет лицензии: служба лицензирования не задана (LicensingService).");
            }

            var answer = await client.CheckAsync(args, cancellationToken);
            if (!answer.Licensed)
            {
                throw new LicenseException("Нет лицензии на работу с базой данных. " + answer.Message);
            }
        }

        private static HttpLicensingClient GetSettingsClient()
        {
            var url = CustomSettings.Config?.LicensingService;
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            lock (m_sync)
            {
                if (m_settingsClient == null || m_settingsClientUrl != url)
                {
                    m_settingsClient = new HttpLicensingClient(url);
                    m_settingsClientUrl = url;
                }

                return m_settingsClient;
            }
        }
    }
}
