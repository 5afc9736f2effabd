/*
 * Sets up an ASP.NET Core web host for a project and builds it. CreateBuilder makes the derived
 * builder and runs Create, which adds configuration sources, creates the global settings, sets up
 * Serilog, fills the application context, and registers services and Autofac callbacks, in that
 * order. Build then builds the app and applies the Startup request pipeline. One Startup instance,
 * made in Create, is shared by ConfigureServices, ConfigureContainer and Build. Derived builders
 * change the setup by overriding the virtual hooks and ProjectNumber.
 */
using System;
using System.IO;
using System.Linq;
using Allabex.Configuration.Lib;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Meta.Service.ListCache.Services;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using web_core;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Allabex.Webservice.Lib
{
    /// <summary>
    /// Узел веб-приложения: настройки, журнал, службы, контейнер Autofac и конвейер запросов из
    /// <see cref="Startup"/>, с точками расширения для проектов.
    /// </summary>
    public abstract class BaseWebAppBuilder
    {
        /// <summary>
        /// Set only in Create, so Build needs CreateBuilder to have run first; on a builder made
        /// with plain new, both fields are still null.
        /// </summary>
        private WebApplicationBuilder m_builder;
        private Startup m_startup;

        /// <summary>
        /// Номер проекта, который получает контекст приложения.
        /// </summary>
        protected virtual ProjectNumbers ProjectNumber => ProjectNumbers.Core;

        /// <summary>
        /// Создаёт построитель проекта <typeparamref name="TBuilder"/> и готовит узел по аргументам командной строки.
        /// </summary>
        public static TBuilder CreateBuilder<TBuilder>(string[] args) where TBuilder : BaseWebAppBuilder, new()
        {
            var builder = new TBuilder();
            // A null argument list becomes an empty array, so the host builder always gets an
            // array.
            builder.Create(args ?? Array.Empty<string>());
            return builder;
        }

        private void Create(string[] args)
        {
            m_builder = WebApplication.CreateBuilder(args);
            // Needed so the ContainerBuilder callback registered below gets an Autofac
            // ContainerBuilder.
            m_builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());

            var configuration = m_builder.Configuration;
            var environment = m_builder.Environment;
            BaseServiceContext.ContentRootPath = environment.ContentRootPath;
            // WebRootPath can be null, for example when there is no wwwroot folder; a content root
            // of /app then gives /app/wwwroot.
            BaseServiceContext.WebRootPath = environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot");

            // Runs before the settings and the loggers read the configuration, so they see the
            // added sources.
            ConfigureAppConfiguration(environment, configuration);
            CustomSettings<SystemSettings, PlatformConfigSection>.Create(new PlatformConfigSection { ConfigurationRoot = configuration });

            // Bootstrap logger used during startup; UseSerilog replaces it with the final logger
            // when the host is built (preserveStaticLogger is false).
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.Console(LogEventLevel.Verbose)
                .CreateBootstrapLogger();
            m_builder.Host.UseSerilog((context, services, loggerConfiguration) => loggerConfiguration
                .ReadFrom.Configuration(context.Configuration)
                .ReadFrom.Services(services)
                .Enrich.FromLogContext()
                .WriteTo.Console(LogEventLevel.Verbose), false, false);

            // Must exist before Initialize and ConfigureServices, because those virtual hooks use
            // m_startup.
            m_startup = new Startup(configuration);
            // The logger category is the runtime type name, so it is the derived builder's name,
            // not BaseWebAppBuilder.
            Initialize(configuration, environment, new SerilogLoggerFactory(Log.Logger).CreateLogger(GetType().Name));

            ConfigureServices(m_builder.Services, configuration);
            // Only registers the callback; ConfigureContainer runs later, during Build.
            m_builder.Host.ConfigureContainer<ContainerBuilder>(ConfigureContainer);
        }

        /// <summary>
        /// Собирает приложение и настраивает конвейер запросов.
        /// </summary>
        public WebApplication Build()
        {
            var app = m_builder.Build();
            // Runs after Build because the pipeline needs the built app and its service provider.
            m_startup.Configure(app, app.Environment, app.Services.GetRequiredService<ILogger<Startup>>());
            return app;
        }

        /// <summary>
        /// Источники настроек приложения: adminsettings.json, окружение, командная строка и служба конфигурации.
        /// </summary>
        protected virtual void ConfigureAppConfiguration(IHostEnvironment environment, IConfigurationBuilder configurationBuilder)
        {
            // Inserted rather than appended, so environment variables and the command line still
            // override adminsettings.json.
            InsertJsonConfigurationFile(configurationBuilder, "adminsettings.json", true, true);
            configurationBuilder.AddHttpConfiguration();
        }

        /// <summary>
        /// Задаёт контекст приложения после создания настроек.
        /// </summary>
        protected virtual void Initialize(ConfigurationManager configuration, IWebHostEnvironment environment, ILogger logger)
        {
            // Overrides of ProjectNumber set the project's own number; Core is the default.
            ApplicationContext.Current.ProjectNumber = ProjectNumber;
            ApplicationContext.Current.Logger = logger;
        }

        /// <summary>
        /// Службы приложения из <see cref="Startup.ConfigureServices"/>, ограничения Kestrel и служба кэша списков.
        /// </summary>
        protected virtual void ConfigureServices(IServiceCollection services, ConfigurationManager configuration)
        {
            m_startup.ConfigureServices(services);

            var limitsSection = configuration.GetSection("Kestrel:Limits");
            if (limitsSection.Exists())
            {
                // Applied only when the section exists; a missing key keeps the current limit,
                // which is passed as the default value.
                services.Configure<KestrelServerOptions>(options => options.Limits.MaxRequestBodySize = limitsSection.GetValue<long?>("MaxRequestBodySize", options.Limits.MaxRequestBodySize));
            }

            // Registered as a hosted service, so it starts and stops with the host.
            services.AddHostedService<ListCacheService>();
        }

        /// <summary>
        /// Регистрации контейнера из <see cref="Startup.ConfigureContainer"/>.
        /// </summary>
        protected virtual void ConfigureContainer(HostBuilderContext context, ContainerBuilder builder)
        {
            // Overrides can call this base method and then add their own registrations.
            m_startup.ConfigureContainer(builder);
        }

        /// <summary>
        /// Вставляет файл настроек перед источниками окружения и командной строки, чтобы они
        /// по-прежнему его переопределяли.
        /// </summary>
        protected static void InsertJsonConfigurationFile(IConfigurationBuilder configurationBuilder, string path, bool optional, bool reloadOnChange)
        {
            var source = new JsonConfigurationSource { Path = path, Optional = optional, ReloadOnChange = reloadOnChange };
            // A rooted path gets a provider for its own folder; a relative path is resolved later
            // against the builder's file provider.
            source.ResolveFileProvider();
            // Finds the first environment-variable or command-line source; for example,
            // [appsettings, env, cmdline] gives index 1.
            var index = configurationBuilder.Sources.ToList().FindIndex(item => item is Microsoft.Extensions.Configuration.EnvironmentVariables.EnvironmentVariablesConfigurationSource || item is Microsoft.Extensions.Configuration.CommandLine.CommandLineConfigurationSource);
            if (index < 0)
            {
                configurationBuilder.Sources.Add(source);
            }
            else
            {
                // With index 1, the order becomes [appsettings, file, env, cmdline], so later
                // sources keep priority over the file.
                configurationBuilder.Sources.Insert(index, source);
            }
        }
    }
}
