using Allabex.LoginAttemptFilter.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Allabex.LoginAttemptFilter.Extensions
{
    public static class LoginAttemptServiceExtensions
    {
        /// <summary>
        /// Регистрирует учёт попыток входа.
        /// </summary>
        public static IServiceCollection AddLoginAttemptManager(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddSingleton<ILoginAttemptManager, LoginAttemptManager>();
        }
    }

    /// <summary>
    /// Учёт попыток входа в памяти процесса.
    /// </summary>
    public class LoginAttemptManager : ILoginAttemptManager
    {
    }
}
