using Allabex.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Allabex.Core.Registrations.ServicesExtenders
{
    /// <summary>
    /// Регистрация клиента службы лицензирования.
    /// </summary>
    public static class HttpLicensingClientExtensions
    {
        /// <summary>
        /// Регистрирует HTTP-клиент службы лицензирования по адресу <paramref name="url"/>; через
        /// него проверяются вызовы к базе данных в режимах, требующих лицензии.
        /// </summary>
        public static IServiceCollection AddHttpLicensingClient(this IServiceCollection services, string url)
        {
            var client = new HttpLicensingClient(url);
            services.AddSingleton(client);
            LicenseVerifier.Client = client;
            return services;
        }
    }
}
