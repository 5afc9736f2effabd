using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Microsoft.Extensions.Logging
{
    public static class FileLoggerFactoryExtensions
    {
        /// <summary>
        /// Adds a file logger named 'File' to the factory.
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>

        
        public static ILoggingBuilder AddFile(this ILoggingBuilder builder)
        {
            // Registered as a singleton so every logger shares one provider. Calling this twice
            // adds a second provider, and each message is then written twice.
            builder.Services.AddSingleton<ILoggerProvider, web_core.RollingFile.FileLoggerProvider>();
            return builder;
        }

        /// <summary>
        /// Adds a file logger named 'File' to the factory.
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, string filename)
        {
            // An empty or null filename falls back to the "log-" prefix.
            AddFile(builder, options => options.FileName = string.IsNullOrEmpty(filename) ? "log-" : filename);
            return builder;
        }

        /// <summary>
        /// Adds a file logger named 'File' to the factory.
        /// </summary>
        /// <param name="builder"></param>

        /// <param name="configure"></param>
        /// <returns></returns>

        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<web_core.RollingFile.FileLoggerOptions> configure)
        {
            // Fails early so a missing delegate is not found only when the options are resolved.
            if (configure == null)
            {
                throw new ArgumentNullException(nameof(configure));
            }

            // The provider is registered first and the options are configured after it, so the
            // delegate applies to the options the provider reads.
            builder.AddFile();
            builder.Services.Configure(configure);

            return builder;
        }
    }
}
