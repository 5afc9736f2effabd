/*
 * Sets up the ASP.NET Core host for the web application. The constructor sets process-wide
 * switches, encodings and the static application context. ConfigureServices fills the standard
 * service collection, ConfigureContainer adds the Autofac registrations, and Configure builds the
 * request pipeline and then binds static factories to the built root container. The host calls
 * these in that order, and the code depends on it: UseTelemetry is set in ConfigureServices and
 * read in ConfigureContainer, and the Autofac root exists only once Configure runs. Settings are
 * read both from the injected IConfiguration and from the static CustomSettings.Config.
 */
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Allabex.Composite.Control.Configuration;
using Allabex.Core;
using Allabex.Core.Chips.CacheManager;
using Allabex.Core.Chips.DataProviders.MSSQL;
using Allabex.Core.Chips.DataProviders.Npgsql;
using Allabex.Core.Configuration;
using Allabex.Core.Configuration.SqlConfig;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Data.Norm;
using Allabex.Core.DomainModels.Common;
using Allabex.Core.DomainModels.Dictionary;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Abstract;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Aspect;
using Allabex.Core.DomainObjects.Caching;
using Allabex.Core.DomainObjects.Common;
using Allabex.Core.DomainObjects.Common.EnumsCore;
using Allabex.Core.Exceptions;
using Allabex.Core.ExcelProcessor;
using Allabex.Core.Filters;
using Allabex.Core.Multilingualization;
using Allabex.Core.Multithreading;
using Allabex.Core.Platform.Common;
using Allabex.Core.Registrations;
using Allabex.Core.Registrations.AutofacModules;
using Allabex.Core.Registrations.ServicesExtenders;
using Allabex.Core.Services;
using Allabex.Core.Serialization.Json;
using Allabex.Core.Serialization.Json.Session;
using Allabex.Core.Storage.Base;
using Allabex.Core.Storage.Settings;
using Allabex.Core.Utils;
using Allabex.Core.Utils.VersionUtils;
using Allabex.Core.WcfUploadService;
using Allabex.Core.WcfUploadService.WCF.Utils;
using Allabex.LoginAttemptFilter.Extensions;
using Allabex.LoginAttemptFilter.Interfaces;
using Allabex.Meta.DomainModels.Dictionary;
using Allabex.Meta.Service;
using Allabex.SafeListFilter;
using Allabex.SafeListFilter.Configuration;
using Allabex.SafeListFilter.Interfaces;
using Allabex.Scim.Configuration;
using Allabex.Scim.Services;
using Allabex.Webservice.Client;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Localization.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Prometheus;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using web_core.Configuration;
using web_core.Controllers;
using web_core.Extensions;
using web_core.Models;
using web_core.Models.List;
using web_core.Services;

namespace web_core {
    public class Startup {

        public Startup(IConfiguration configuration) {
            // The configuration is kept in a static property so code outside the container can
            // read it. The host constructs Startup before calling any other startup method, so the
            // property is already set when those methods run.
            Configuration = configuration;

            // Регистрация недостающих кодировок
            AppContext.SetSwitch("Switch.System.Xml.AllowDefaultResolver", true);
            // The switch set on the line above re-enables the default XML resolver. The code-pages
            // provider makes the legacy Windows code pages available through Encoding.GetEncoding,
            // which .NET Core does not provide by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Licensing mode is Http when AppStatus.UseLicensing() returns true, otherwise Auto.
            // The context becomes ApplicationContext.Current here, before the host calls
            // ConfigureServices and ConfigureContainer, so those methods and the code they trigger
            // can see it.
            var applicationContext = new WebApplicationContext {
                ProjectNumber = ProjectNumbers.Budget30,
                VersionFileName = "Allabex.Budget.DomainObjects.dll",
                LicensingMode = AppStatus.UseLicensing() ? LicensingMode.Http : LicensingMode.Auto
            };
            ApplicationContext.Current = applicationContext;
        }

        #region Props

        public static IConfiguration Configuration { get; private set; }

        /// <summary>
        /// Holds the result of AddTelemetry from ConfigureServices and is handed to the scanning
        /// module in ConfigureContainer. It keeps the bool default of false if AddTelemetry returns
        /// false.
        /// </summary>
        private bool UseTelemetry { get; set; }

        /// <summary>
        /// A bound snapshot of the OpenIdConnect section, taken in
        /// AddAuthenticationAndAuthorization. It is null before that call, and it stays null when
        /// the section is absent, because the binder's Get returns null for a missing section.
        /// </summary>
        public static OpenIdConnectOptions OpenIdConnectOptions { get; private set; }

        /// <summary>
        /// Assembly.GetEntryAssembly can return null under some hosts, so the assembly running this
        /// code is used as the fallback.
        /// </summary>
        public static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        /// <summary>
        /// Recomputed on every read, and passed to telemetry as the application version.
        /// </summary>
        public static string FileVersion => VersionUtils.GetAssemblyFileVersion(EntryAssembly);

        #endregion

        #region Cache and Session

        private static ICacheFactory CreateCacheFactory() {
            var nosqlConfiguration = NoSqlCacheConfiguration.Parse(CustomSettings.Config.NoSqlCache);
            switch (nosqlConfiguration.CacheType) {
                case NoSqlCacheType.InMemory:
                    return new L1MemoryCache();
                case NoSqlCacheType.SingleRedis:
                    return new L1L2RedisCache(nosqlConfiguration.Connection);
                case NoSqlCacheType.Tarantool:
                    return new L1L2TarantoolCache(nosqlConfiguration.Connection);
                default:
                    return new NullCache();
            }
        }

        /// <summary>
        /// Parses the NoSqlCache setting again on each call and maps the cache type to its async
        /// implementation. InMemory needs no connection, while SingleRedis and Tarantool receive
        /// the parsed connection string. Any other type, such as None, falls to AsyncNullCache.
        /// </summary>
        private static IAsyncCacheFactory CreateAsyncCacheFactory() {
            var nosqlConfiguration = NoSqlCacheConfiguration.Parse(CustomSettings.Config.NoSqlCache);
            switch (nosqlConfiguration.CacheType) {
                case NoSqlCacheType.InMemory:
                    return new AsyncL1MemoryCache();
                case NoSqlCacheType.SingleRedis:
                    return new AsyncL1L2RedisCache(nosqlConfiguration.Connection);
                case NoSqlCacheType.Tarantool:
                    return new AsyncL1L2TarantoolCache(nosqlConfiguration.Connection);
                default:
                    return new AsyncNullCache();
            }
        }

        /// <summary>
        /// Fails startup early when the NoSqlCache setting parses to Unknown. The message includes
        /// the parsed connection value so the bad setting can be found.
        /// </summary>
        private void GuardNoSqlCacheManager() {
            var nosqlConfiguration = NoSqlCacheConfiguration.Parse(CustomSettings.Config.NoSqlCache);
            if (nosqlConfiguration.CacheType == NoSqlCacheType.Unknown)
                throw new NoSqlCacheException("Тип nosql кэша '" + nosqlConfiguration.Connection + "' не допустим.");
        }

        /// <summary>
        /// Picks exactly one pair of IUserSessionStorage and ISessionStorage registrations from the
        /// comma-separated SessionStorage setting. Entries are tried left to right, and the first
        /// one whose backing cache is configured wins.
        /// </summary>
        private void ConfigureSessionStorage(ContainerBuilder builder) {
            var strType = Regex.Replace(CustomSettings.Config.SessionStorage, @"\s+", string.Empty);
            // All whitespace is removed before splitting, and duplicates are dropped ignoring
            // case. For example, " nosql , sql,NOSQL" becomes ["nosql", "sql"].
            var normalizedTypes = strType.Split(',').Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var registered = false;

            foreach (var type in normalizedTypes) {
                // The switch compares case-sensitively, so only the lowercase spellings match. Any
                // other entry throws at once, even when a later entry would have been valid.
                switch (type) {
                    case "nosql":
                        if (NoSqlCacheConfiguration
                                .Parse(CustomSettings.Config.NoSqlCache)
                                .CacheType == NoSqlCacheType.None) {
                            // Inside the switch, continue moves on to the next entry of the loop
                            // and skips the registered check. So with "nosql,sql" and NoSqlCache
                            // of type None, the sql entry is tried next.
                            continue;
                        }

                        registered = true;
                        builder
                            .RegisterType<NoSqlUserSessionStorage>()
                            .As<IUserSessionStorage>()
                            .SingleInstance();
                        builder
                            .RegisterType<NoSqlSessionStorage>()
                            .As<ISessionStorage>()
                            .SingleInstance();
                        break;

                    case "sql":
                        var dbSettings = DataProvider.ExtractValues(CustomSettings.Config.SqlCache);
                        if (dbSettings == null
                            || string.IsNullOrEmpty(dbSettings.ConnectionString)) {
                            // An SqlCache value that yields no settings, or no connection string,
                            // makes this entry unusable, and the loop moves on.
                            continue;
                        }

                        // The user-session store is the Sqlite one for every SQL provider. Only
                        // ISessionStorage depends on the provider: PostgresSql gets the Postgres
                        // store, and any other provider gets the Sqlite one.
                        registered = true;
                        builder
                            .RegisterType<SqliteUserSessionStorage>()
                            .As<IUserSessionStorage>()
                            .SingleInstance();

                        if (dbSettings.DataSourceType == DataSourceTypes.PostgresSql) {
                            builder
                                .RegisterType<PostgresSessionStorage>()
                                .As<ISessionStorage>()
                                .SingleInstance();
                        }
                        else {
                            builder
                                .RegisterType<SqliteSessionStorage>()
                                .As<ISessionStorage>()
                                .SingleInstance();
                        }

                        // The expiration monitor is registered only in this branch. Configure
                        // resolves it optionally, so a nosql choice leaves that field null.
                        builder
                            .RegisterType<SqlCacheExpirationMonitor>()
                            .AsSelf()
                            .SingleInstance();
                        break;
                    default:
                        throw new SoftException($"Тип сессионого кэша '{type}' не допустим. Разрешены значения sql или nosql.");
                }

                // Stops at the first entry that registered. Later entries are neither checked nor
                // validated.
                if (registered) {
                    break;
                }
            }

            // Reached when the list is exhausted and every entry was skipped. This covers an empty
            // setting, which splits into a single empty entry that hits the default case and
            // throws the error above instead.
            if (!registered) {
                throw new SoftException("Сессионный кэш не задан. Установите SessionStorage (sql/nosql/sql,nosql/nosql,sql), а также тип соответствующего кэша (SqlCache/CacheConnection и/или NoSqlCache).");
            }
        }

        #endregion

        #region Configure DI-container

        // ConfigureContainer - позволяет регистрировать сервисы в контейнере Autofac
        // ConfigureServices - позволяет регистрировать сервисы в стандартном контейнере 
        // (в общем случае не рекомендуется, для расширяемости системы)
        public void ConfigureContainer(ContainerBuilder builder) {
            // The scan pattern takes this assembly's simple name. If the name were web_core, the
            // pattern "(?i)^(Allabex\..*|web_core)$" would match "Allabex.Core" and "WEB_CORE" but
            // not "web_core.Tests".
            var entryAssemblyName = typeof(Startup).Assembly.GetName().Name;

            builder.RegisterScanningModule(new RegistrationContext {
                LicenseServiceAddress = CustomSettings.Config.LicensingService,
                AssemblyPattern = @"(?i)^(Allabex\..*|" + entryAssemblyName + ")$",
                AssemblyDirectoryPath = ApplicationContext.ContentRootPath,
                UseTelemetry = UseTelemetry,
                Configuration = Configuration,
                CacheManagerLogging = CacheManagerLogging.None
            });

            // One runner is shared for the whole application lifetime.
            builder.RegisterType<Services.Long.LongTaskRunner>().As<Services.Long.ILongTaskRunner>().SingleInstance();
            builder.RegisterType<PrintService>(); //no auto registration, required for side propagation
            builder.RegisterType<EsiaService>(); //no auto registration, required for side propagation
            // Each closed type of the open generic is registered as itself with Autofac's default
            // per-dependency lifetime, so every resolve creates a new storage. The storage factory
            // set up in Configure depends on this registration.
            builder.RegisterGeneric(typeof(WebCacheObjectStorage<,>)).AsSelf();

            builder.RegisterType<RazorViewRenderer>().As<IRazorViewRenderer>();

            // The guard runs before the factory is created, so an Unknown cache type throws here
            // rather than reaching the fallback branch. The factory is built once, now, and the
            // same instance is given to every consumer.
            GuardNoSqlCacheManager();
            builder.RegisterInstance(CreateAsyncCacheFactory()).As<IAsyncCacheFactory>();
            ConfigureSessionStorage(builder);

            // The municipal modules (SMEV 3, SMU, SMEV, MSS): their controllers are served by this program too, under both starts.
            new CustomModuleRegistrations(Configuration, builder).Register();
        }

        #endregion

        /// <summary>
        /// Called from Configure after the container is built. It registers the background handler
        /// type and adds four local dictionaries to the static dictionary list.
        /// </summary>
        private void AddPlatformRegistrations() {
            MTManager.RegisterBGHandler<TaskBasedBackgroundHandler>();

            LocalDictionaryManager.Dictionaries.Add(new LocalDictionaryAccountCorrOfk());
            LocalDictionaryManager.Dictionaries.Add(new LocalDictionaryBank());
            LocalDictionaryManager.Dictionaries.Add(new LocalDictionaryNote());
            LocalDictionaryManager.Dictionaries.Add(new LocalDictionaryKbkInc());
        }

        #region Hibernation and PathBase

        public void InitHibernation(
            IWebHostEnvironment env,
            ILogger<Startup> logger
        ) {
            // Hibernation settings are bound from the DX section. If the section is missing, Get
            // returns null and the DevExpress document manager keeps its defaults.
            var dxSettingsConfig = Configuration.GetSection("DX");
            var dxSettings = dxSettingsConfig.Get<DXSettings>();

            if (dxSettings != null
                && dxSettings.EnableHibernation) {
                // The temporary folder is obtained before anything is switched on, so hibernation
                // is enabled only after its storage path has been set.
                var dxTmpPath = PathProvider.GetDXTempFolder(logger);

                DevExpress.Web.Office.DocumentManager.HibernationStoragePath = dxTmpPath;
                DevExpress.Web.Office.DocumentManager.EnableHibernation = dxSettings.EnableHibernation;
                DevExpress.Web.Office.DocumentManager.HibernateTimeout = dxSettings.HibernateTimeout;
                DevExpress.Web.Office.DocumentManager.HibernatedDocumentsDisposeTimeout = dxSettings.HibernatedDocumentsDisposeTimeout;
                DevExpress.Web.Office.DocumentManager.HibernateAllDocumentsOnApplicationEnd = dxSettings.HibernateAllDocumentsOnApplicationEnd;
            }
        }


        private void InitPathBase(IApplicationBuilder app) {
            // The ServiceSettings:PathBase value takes precedence, and CustomSettings is consulted
            // only when it is empty.
            var pathBasePath = Configuration.GetSection("ServiceSettings").GetValue("PathBase", "");

            if (string.IsNullOrEmpty(pathBasePath)) {
                pathBasePath = CustomSettings.Config.Settings.Get("PathBase", "");
            }

            if (!string.IsNullOrEmpty(pathBasePath)) {
                // Surrounding slashes are trimmed and one leading slash is added back, so
                // "/budget/" becomes "/budget". UsePathBase moves that prefix from Request.Path
                // into PathBase. This is why it must run before static files and routing, which
                // then match on the shortened path.
                app.UsePathBase("/" + pathBasePath.Trim('/'));
            }
        }

        #endregion

        private void AddAuthenticationAndAuthorization(IServiceCollection services) {
            services.AddSingleton<IGroupsService, GroupsService>();
            services.AddSingleton<IUsersService, UsersService>();
            
            var openIdConnectOptionsSection = Configuration.GetSection("OpenIdConnect");
            // The same section is bound twice. It is registered as IOptions for injected
            // consumers, and it is also read once into the static OpenIdConnectOptions for code
            // that has no container access.
            services.Configure<OpenIdConnectOptions>(openIdConnectOptionsSection);

            OpenIdConnectOptions = openIdConnectOptionsSection.Get<OpenIdConnectOptions>();

            services.AddAuthenticationService(OpenIdConnectOptions);
        }

        /// <summary>
        /// Fills the standard service collection. The Autofac integration merges it into the
        /// container that ConfigureContainer extends.
        /// </summary>
        public void ConfigureServices(IServiceCollection services) {
            services.Configure<CookiePolicyOptions>(options => {
                // Consent is always required, so non-essential cookies are suppressed until
                // consent is given. The session cookie below is marked essential to escape this
                // rule.
                options.CheckConsentNeeded = context => true;
                options.MinimumSameSitePolicy = SameSiteMode.None;
            });

            // With these flags, the forwarded headers middleware in Configure rewrites the client
            // IP and scheme from X-Forwarded-For and X-Forwarded-Proto.
            services.Configure<ForwardedHeadersOptions>(options => {
                options.ForwardedHeaders =
                    ForwardedHeaders.XForwardedFor |
                    ForwardedHeaders.XForwardedProto;
            });

            services.Configure<ScimSettings>(Configuration.GetSection("Scim"));
            services.Configure<DXSettings>(Configuration.GetSection("DX"));

            // The HTTP licensing client is added only when the licensing service is enabled in
            // CustomSettings.
            if (CustomSettings.Config.UseLicensingService) {
                services.AddHttpLicensingClient(CustomSettings.Config.LicensingService);
            }

            var bugzillaServiceUrl = CustomSettings.Config.Settings["BugzillaService"];

            // The named client is registered only when its URL setting is present. Each primary
            // handler created for it takes client certificates manually and validates server
            // certificates through the shared helper callback.
            if (!string.IsNullOrWhiteSpace(bugzillaServiceUrl)) {
                var clientHanderConfigureHandler = new Func<HttpMessageHandler>(() => {
                    return new HttpClientHandler {
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                        ServerCertificateCustomValidationCallback = ServerCertificateValidationHelper.ServerCertificateValidationCallback,
                    };
                });

                var clientConfigureCallback = new Action<HttpClient>(client => {
                    // The URL is parsed when a client is created, not at startup. A malformed
                    // value therefore throws UriFormatException on first use of the client.
                    client.BaseAddress = new Uri(bugzillaServiceUrl);
                });

                services
                    .AddHttpClient("BugzillaService", clientConfigureCallback)
                    .ConfigurePrimaryHttpMessageHandler(clientHanderConfigureHandler);
            }

            var healthChecks = services
                .AddHealthChecks();

            var nosqlCache = CustomSettings.Config.NoSqlCache?.Trim();

            if (!string.IsNullOrEmpty(nosqlCache)) {
                var cacheConfig = NoSqlCacheConfiguration.Parse(nosqlCache);

                // Only a single Redis cache with a non-empty connection gets a health check.
                // Parsing with unknown keys ignored and then calling ToString turns the stored
                // connection value into a normalized StackExchange.Redis configuration string.
                if (cacheConfig.CacheType.Equals(NoSqlCacheType.SingleRedis)) {
                    if (!string.IsNullOrEmpty(cacheConfig.Connection)) {
                        var configuration = ConfigurationOptions.Parse(cacheConfig.Connection, true);

                        healthChecks.AddRedis(configuration.ToString());
                    }
                }
            }

            var safeListSettingsSection = Configuration.GetSection(nameof(SafeListSettings));

            services.Configure<SafeListSettings>(safeListSettingsSection);

            // The safe-list options are bound from the SafeListSettings section; nameof keeps the
            // section name equal to the class name.
            services.AddSingleton<ISafeListService, SafeListService>();

            services.AddLoginAttemptManager(Configuration);

            AddAuthenticationAndAuthorization(services);

            services.AddHttpContextAccessor();

            // The application name sent to telemetry is the configured UserApplicationName, or a
            // fixed default name when that is empty. The returned flag is stored for
            // ConfigureContainer.
            UseTelemetry = services.AddTelemetry(Configuration, !string.IsNullOrEmpty(CustomSettings.Config.UserApplicationName) ? CustomSettings.Config.UserApplicationName : "Бюджет-NEXT", FileVersion);

            services.AddResponseCaching();

            services.AddResponseCompression(options => {
                IEnumerable<string> AdditionalMimeTypes = new[] {
                    "text/plain",
                    "text/html",
                    "font/woff2",
                    "text/css",
                    "application/javascript",
                    "image/x-icon",
                    "image/png",
                    "image/svg+xml"
                };

                // Compression is also enabled for HTTPS responses. The framework's default MIME
                // list is extended with fonts, images, icons and the text types, and both gzip and
                // Brotli are offered.
                options.EnableForHttps = true;
                options.MimeTypes =
                    ResponseCompressionDefaults.MimeTypes
                        .Concat(AdditionalMimeTypes);

                options.Providers.Add<GzipCompressionProvider>();
                options.Providers.Add<BrotliCompressionProvider>();
            });

            services.Configure<StyleSettings>(options => Configuration.GetSection("StyleSettings").Bind(options));
            // Gzip uses the Optimal level, which favours a smaller output over compression speed.
            services.Configure<GzipCompressionProviderOptions>(options => {
                options.Level = CompressionLevel.Optimal;

            });

            services.AddMemoryCache();

            services.AddSession(options =>
            {
                options.Cookie.HttpOnly = true;
                options.Cookie.Name    = "CoreSessionId";
                // The session cookie is marked essential so it is still written under the consent
                // policy above. A session expires after 30 minutes without requests.
                options.Cookie.IsEssential = true;
                options.IdleTimeout    = TimeSpan.FromMinutes(30);
            });

            // Cookie authentication is registered under the scheme name "Cookies", which is also
            // set as the default scheme.
            services
                .AddAuthentication("Cookies")
                .AddCookie();

            // Every MVC action gets the filter for cancelled operations. Controllers are
            // registered as services, so they are resolved from the container rather than created
            // by the framework's activator.
            services.AddMvc(
                    options => {
                        options.Filters.Add<OperationCancelledExceptionFilter>();
                    }
                )
                .AddJsonOptions
                (
                    options => options.JsonSerializerOptions.PropertyNamingPolicy = null
                )
                .AddRazorPagesOptions(o => {
                    // https://stackoverflow.com/questions/41482647/is-it-possible-to-disable-antiforgerytoken-globally-in-asp-net-core
                    // Отключаем для методов контроллера AutoValidateAntiforgeryToken, т.к он работает на этапе выполнения и отключает обработку и вызывает исключения приводящие к ошибкам компиляции
                    o.Conventions.ConfigureFilter(new IgnoreAntiforgeryTokenAttribute());
                })
                .AddNewtonsoftJson(
                    options => {
                        // AddNewtonsoftJson replaces the System.Text.Json formatters, so this
                        // resolver is what governs MVC JSON. The plain DefaultContractResolver
                        // keeps property names as declared instead of switching them to camelCase.
                        options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                    }
                )
                .AddControllersAsServices();

            // The built-in culture providers are cleared and added back in a fixed order: query
            // string, cookie, Accept-Language, then route data. The first provider that yields a
            // supported culture wins, so "?culture=es" takes precedence over an en-US cookie.
            services.Configure<RequestLocalizationOptions>(opts => {
                var supportedCultures = new List<CultureInfo> {
                    new CultureInfo("ru-RU"),
                    new CultureInfo("ru"),
                    new CultureInfo("en-GB"),
                    new CultureInfo("en-US"),
                    new CultureInfo("en"),
                    new CultureInfo("es-CU"),
                    new CultureInfo("es")
                };

                opts.DefaultRequestCulture = new RequestCulture("en-US", "en-US");
                opts.SupportedCultures = supportedCultures;
                opts.SupportedUICultures = supportedCultures;

                opts.RequestCultureProviders.Clear();
                opts.RequestCultureProviders.Insert(0, new QueryStringRequestCultureProvider());
                opts.RequestCultureProviders.Insert(1, new CookieRequestCultureProvider());
                opts.RequestCultureProviders.Insert(2, new AcceptLanguageHeaderRequestCultureProvider());
                opts.RequestCultureProviders.Insert(3, new RouteDataRequestCultureProvider());
            });
            // The configured options themselves, registered with the services rather than from the
            // callback above, which runs only once the container is built.
            services.AddSingleton<RequestLocalizationOptions>(provider => provider.GetRequiredService<IOptions<RequestLocalizationOptions>>().Value);

            // https://github.com/aspnet/SignalR/blob/dev/src/Microsoft.AspNetCore.SignalR.Protocols.NewtonsoftJson/NewtonsoftJsonHubProtocolOptions.cs
            services.AddSignalR(opt => {
                // Hub errors carry detailed messages to the client.
                opt.EnableDetailedErrors = true;
                // Задаем пустой лимит для возможности передачи больших моделей данных
                opt.MaximumReceiveMessageSize = null;
            }).AddNewtonsoftJsonProtocol(options => {
                // Hub payloads keep the declared property names, the same as the MVC JSON above.
                options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver();
            });

            services.AddHttpClient();
            // Добавление доступа к httpcontext
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            // AddHttpContextAccessor above already registered the context accessor, so the TryAdd
            // just above this line does nothing. The action context accessor is added only if
            // nothing else registered one.
            services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();
            // A single SQL trace instance is shared by the whole application.
            services.AddSingleton<SingletonSqlTrace>();

            services.AddSingleton<WebApplicationContext>();
            services.AddSingleton<SignalRHub>();
        }
        
        /// <summary>
        /// configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        /// <param name="logger"></param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger) {
            // Builds the request pipeline. Middleware order matters: forwarded headers come first,
            // then session and caching, WebSockets, the path base, static files, routing and
            // metrics, authentication and authorization, and finally endpoints. After the
            // pipeline, static factories are bound to the Autofac root.
            WebApplicationContext.Current.Logger = logger;

            // Установка культуры для форматирования чисел и дат
            var culture = new CultureInfo("ru-RU");
            // These defaults apply to every thread that has not set its own culture, so numbers
            // and dates are formatted as ru-RU unless a request overrides the culture.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Forwarded headers are applied in both environments. Development adds the detailed
            // exception page, and HSTS is sent only outside development.
            if (env.IsDevelopment()) {
                logger.LogInformation("In Development environment");
                app.UseDeveloperExceptionPage();
                app.UseForwardedHeaders(); //for debug websocket
            }
            else {
                app.UseForwardedHeaders();
                app.UseHsts();
            }

            // Error status responses that have no body get a plain status-code page.
            app.UseStatusCodePages();

            // Any origin is allowed. Methods and headers are not opened here.
            app.UseCors(builder => builder.AllowAnyOrigin());

            app.UseCookiePolicy();
            app.UseResponseCompression();

            // The keep-alive pings every 120 seconds. The receive buffer uses the same size as the
            // hub's buffers below.
            var webSocketOptions = new WebSocketOptions {
                KeepAliveInterval = TimeSpan.FromSeconds(120),
                ReceiveBufferSize = 81920000,
            };

            // Session is placed before the endpoints so controllers and hubs can read
            // HttpContext.Session.
            app.UseSession();
            app.UseResponseCaching();

            // WebSockets come before routing so the hub's WebSocket transport requests are
            // upgraded.
            app.UseWebSockets(webSocketOptions);

            // The path base is set before static files and routing so both see the shortened path.
            // Hibernation only sets static DevExpress values and adds no middleware.
            InitPathBase(app);
            InitHibernation(env, logger);
            app.UseStaticFiles();

            app.UseRouting();
            // HTTP metrics come after routing so they can record the matched route.
            app.UseHttpMetrics();

            // Authentication runs before authorization, and both sit between routing and the
            // endpoints, where the endpoint is known but not yet executed.
            app.UseAuthentication();

            app.UseAuthorization();

            app.UseEndpoints(endpoints => {
                endpoints.MapHub<SignalRHub>("/SignalRHub", options => {
                    options.ApplicationMaxBufferSize = 81920000;
                    options.TransportMaxBufferSize = 81920000;
                    options.LongPolling.PollTimeout = TimeSpan.FromMinutes(3);
                    // Only the WebSockets and long-polling transports are accepted. A long poll is
                    // held open for up to three minutes.
                    options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets | Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                }); // явное описание маршрута необходимо для корректного отображения url в metrics
                endpoints.MapDefaultControllerRoute();
                endpoints.MapRazorPages();

                // prometheus metrics url http://localhost:5002/metrics/
                endpoints.MapMetrics();
            });

            // Sets a public Cache-Control header with a 10-second max-age, and Vary on
            // Accept-Encoding so caches keep the compressed and uncompressed bodies apart.
            app.Use(async (context, next) => {
                context.Response.GetTypedHeaders().CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue() {
                    Public = true,
                    MaxAge = TimeSpan.FromSeconds(10)
                };
                context.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.Vary] =
                    new string[] { "Accept-Encoding" };

                await next.Invoke();
            });

            // The Autofac root lifetime scope, used by the factories below, so anything they
            // resolve lives in the root scope.
            var container = app.ApplicationServices.GetAutofacRoot();

            // These calls run once, after the container is built and before any request is
            // handled, because the registrations they make are static.
            AddPlatformRegistrations();
            JsonInitializer.RegisterConverters();
            // A second registration adds a date converter that accepts the listed day-first,
            // compact, ISO with time and ISO date formats.
            JsonInitializer.RegisterConverters(
                new IsoMfDateTimeConverter () {
                    DateTimeFormats = new List<string> {
                        "dd.MM.yyyy",
                        "yyyyMMdd",
                        "yyyy-MM-dd HH:mm:ss",
                        "yyyy-MM-dd"
                    }
                }
            );
            // The requested type must resolve to WebCacheObjectStorage<ModelKey, object>,
            // otherwise the cast fails. The storage settings are passed as a typed constructor
            // parameter to the open generic registered in ConfigureContainer.
            OutcomeInfoStorage.RegisterDefaultStorageFactory((type, storageSettings) => (WebCacheObjectStorage<ModelKey, object>)container.Resolve(type, new TypedParameter(typeof(StorageSettings), storageSettings)));
            // User-session adapters are resolved by type from the root container and must
            // implement IAdapter.
            UserSession.RegisterAdapterFactory(type => (IAdapter)container.Resolve(type));

            // Returns null unless the sql session store was chosen. Resolving it here creates the
            // singleton at startup rather than on first use, and the field keeps the reference.
            m_sqlCacheExpirationMonitor = container.ResolveOptional<SqlCacheExpirationMonitor>();
        }

        SqlCacheExpirationMonitor m_sqlCacheExpirationMonitor;
    }

}
