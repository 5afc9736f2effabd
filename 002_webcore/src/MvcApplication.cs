/*
 * Starts the web application and returns its process exit code. Main first builds a small
 * bootstrap Serilog logger from its own configuration, then builds and runs a generic host. The
 * host uses Autofac for dependency injection, Startup for the web pipeline, and Serilog configured
 * from host configuration. The app-configuration callback sets the static Configuration property,
 * which the services callback then reads; this works because the generic host runs
 * app-configuration callbacks before service callbacks, whatever order they are registered in.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Autofac.Extensions.DependencyInjection;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Serilog;
using Serilog.Events;
using Serilog.Extensions.Hosting;

using Allabex.Configuration.Lib;
using Allabex.Configuration.Lib.Debug;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Diagnostic.Logging;
using Allabex.Meta.Service.ListCache.Services;

namespace web_core
{
    /// <summary>
    /// Основной класс приложения.
    /// </summary>
    public class MvcApplication
    {
        /// <summary>
        /// Null until the app-configuration callback runs during host Build.
        /// </summary>
        public static IConfigurationRoot Configuration { get; private set; }

        public static async Task<int> Main(string[] args)
        {
            // This configuration feeds only the bootstrap logger, which logs before host
            // configuration exists.
            IConfigurationBuilder loggerConfigBuilder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory());
            const string loggerSettingsFile = "loggersettings.json";

            // нужно откуда-то взять эти настройки при отсутствии loggersettings.json.
            if (File.Exists(loggerSettingsFile))
            {
                loggerConfigBuilder = loggerConfigBuilder.AddJsonFile(loggerSettingsFile);
            }
            else
            {
                // appsettings.json is added as required here, so Build throws if it is absent.
                loggerConfigBuilder.AddJsonFile("appsettings.json");
                // For example, ASPNETCORE_ENVIRONMENT=Staging selects appsettings.Staging.json,
                // and an unset variable selects appsettings.Production.json, which is added only
                // if it exists.
                string environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
                string appSettingsEnvFile = $"appsettings.{environmentName}.json";
                if (File.Exists(appSettingsEnvFile))
                    loggerConfigBuilder = loggerConfigBuilder.AddJsonFile(appSettingsEnvFile);
            }

            var loggerConfiguration = loggerConfigBuilder.Build();

            // A Verbose console sink is added on top of whatever sinks the configuration defines.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(loggerConfiguration)
                .WriteTo.Console(LogEventLevel.Verbose)
                .CreateBootstrapLogger();

            // Any exception from building or running the host gives exit code 1, and a normal
            // shutdown gives 0.
            try
            {

                Log.Information("Starting web host");
                IHost host = CreateHostBuilder(args).Build();
                await host.RunAsync();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Host terminated unexpectedly");
                return 1;
            }
            finally
            {
                // Runs on both paths, so buffered log events are written before the process exits.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Создаём узел приложения.
        /// </summary>
        /// <param name="args">Аргументы ком. строки для настройки узла.</param>
        /// <returns>Построенный <see cref="Microsoft.Extensions.Hosting.IHostBuilder"/> экземпляр.</returns>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseContentRoot(Directory.GetCurrentDirectory()).UseWebRoot("wwwroot").UseIISIntegration().UseStartup<Startup>();
                })
                .ConfigureServices(s =>
                {
                    IConfigurationSection limitsSection = Configuration.GetSection("Kestrel:Limits");
                    // If the section exists but has no MaxRequestBodySize key, Kestrel's current
                    // value is kept.
                    if (limitsSection.Exists())
                        s.Configure<KestrelServerOptions>(options => options.Limits.MaxRequestBodySize = limitsSection.GetValue<long?>("MaxRequestBodySize", options.Limits.MaxRequestBodySize));

                    // Started and stopped together with the host.
                    s.AddHostedService<ListCacheService>();
                })
                .ConfigureAppConfiguration((context, config) =>
                {
                    IHostEnvironment env = context.HostingEnvironment;
                    string applicationDirectory = env.ContentRootPath;
                    if (string.IsNullOrWhiteSpace(applicationDirectory))
                    {
                        // Falls back first to the executing assembly's folder, then to a fixed
                        // path.
                        applicationDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "/usr/var/www/";
                    }

                    if (env.IsDevelopment())
                    {
                        // In Development, the content root points into the build output folder
                        // below the project directory.
                        BaseServiceContext.ContentRootPath = Path.Combine(applicationDirectory, "bin", "ReleaseNetcore", "netcoreapp3.1");
                        BaseServiceContext.WebRootPath = Path.Combine(applicationDirectory, "wwwroot");
                    }
                    else
                    {
                        BaseServiceContext.ContentRootPath = applicationDirectory;
                        BaseServiceContext.WebRootPath = Path.Combine(BaseServiceContext.ContentRootPath, "wwwroot");
                    }

                    // Sources added later override earlier ones: adminsettings.json (optional,
                    // reloaded on change), then environment variables, command line and
                    // AddHttpConfiguration.
                    config
                       .SetBasePath(env.ContentRootPath)
                       .AddJsonFile("adminsettings.json", true, true)
                       .AddEnvironmentVariables()
                       .AddCommandLine(args)
                       .AddHttpConfiguration();

                    // Builds a root from the sources added so far and keeps it in the static
                    // property that the services callback uses.
                    Configuration = config.Build();

                    var platformSettingsSection = new PlatformConfigSection { ConfigurationRoot = Configuration };
                    // Hands that root to CustomSettings to create the SystemSettings instance.
                    CustomSettings<SystemSettings, PlatformConfigSection>.Create(platformSettingsSection);
                })
                .UseSerilog((context, services, configuration) =>
                {
                    // The two false arguments replace the static bootstrap logger with this host
                    // logger and do not forward events to other logging providers.
                    configuration
                        .ReadFrom.Configuration(context.Configuration)
                        .ReadFrom.Services(services)
                        .Enrich.FromLogContext()
                        .WriteTo.Console(LogEventLevel.Verbose)
                        .WriteTo.Debug(LogEventLevel.Verbose);
                }, false, false);
    }
}
