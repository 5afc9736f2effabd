/*
 * Hosts the IDM web application. Main first publishes the application context, then runs the
 * shared core initializers for configuration, paths, logging and services. Next it adds IDM
 * services to the service collection and IDM and project types to the Autofac container. Finally
 * it builds the app, sets up middleware and routes, and runs it. Main returns 0 when the host
 * stops normally and 1 when running it throws; exceptions raised during setup are not caught here.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.IDM;
using Allabex.IDM.Models;
using Allabex.IDM.Services;
using Allabex.IDM.Web.Configuration;
using Allabex.IDM.Web.Services;
using Allabex.Security.Signing;
using Allabex.WebNext.Core;
using Allabex.WebNext.Core.Extensions;
using Allabex.WebNext.Core.WebStartup;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Vite.AspNetCore;
using Vite.AspNetCore.Extensions;
using web_core.WebStartup;

namespace Allabex.WebNext.IDM;

/// <summary>
///     Главный класс приложения.
/// </summary>
public abstract class Program
{
    /// <summary>
    ///     Основной метод запуска приложения.
    /// </summary>
    /// <param name="args">
    ///     Параметры из командной строки.
    /// </param>
    /// <returns>
    ///     0, если выполнение завершилось успешно. В противном случае 1.
    /// </returns>
    public static int Main(string[] args)
    {
        var builder = HostBuilderCore.CreateBuilderCore(args);
        var configuration = builder.Configuration;

        // Licensing is off only in a debug build whose SystemSettings:UseLicensing is false or
        // absent, since the lookup defaults to false. A debug build with UseLicensing set to true,
        // or any non-debug build, uses Kernel licensing.
        WebApplicationContext.Current = new WebApplicationContext
        {
            ProjectNumber = ProjectNumbers.IDM,
            VersionFileName = "web_core.dll",
            LicensingMode =
                AppStatus.IsDebug() && !configuration.GetSection("SystemSettings").GetValue("UseLicensing", false)
                    ? Allabex.DbClient.LicensingMode.NoLicensing
                    : Allabex.DbClient.LicensingMode.Kernel,
        };

        StaticInitializerCore.Init(configuration);

        // Сконфигурировать собственный путь.
        new PathConfigInitializerCore<PlatformConfigSection>(builder)
            .Init(args);

        new HostBuilderLogger(builder.Host)
            .Init();

        new HostServiceInitializerCore(builder.Services)
            .Init();

        new ServiceProviderInitializerCore(configuration, builder.Services)
            .ConfigureServices();

        builder.Services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
        {
            // Lets Razor runtime compilation find views embedded in this assembly under the
            // Allabex.IDM.Web resource prefix.
            options.FileProviders.Add(new EmbeddedFileProvider(typeof(Program).GetTypeInfo().Assembly,
                "Allabex.IDM.Web"));
        });

        IdmServiceRegister(builder.Services);

        // Autofac runs this callback when the container is built. Project registrations come after
        // the IDM module, so for a service registered in both, the later registration is the
        // default Autofac resolves.
        builder.Host.ConfigureContainer<ContainerBuilder>(containerBuilder =>
        {
            new ModuleRegistrationsIdm(configuration, containerBuilder)
                .Init();

            ProjectModuleRegistrations(containerBuilder);
        });


        builder.Services.AddSession();
        builder.Services.AddViteServices();

        // Binds these configuration sections to options types; a missing section leaves the
        // options at their default values.
        builder.Services.Configure<ServiceSettings>(configuration.GetSection("ServiceSettings"));
        builder.Services.Configure<Allabex.IDM.Configuration.IdmSettings>(configuration.GetSection("IdmService"));

        var webApplication = builder.Build();

        webApplication.UseForwardedHeaders();
        webApplication.InitPathBase(configuration);

        // Session and authentication come before the pipeline set up by WebAppBuilder, so
        // middleware added later can read the session and the signed-in user.
        webApplication.UseSession();
        webApplication.UseAuthentication();

        // In this pattern, a URL with no path segments falls to AccountView and Index.
        new WebAppBuilder(webApplication, configuration)
            .Init("{controller=AccountView}/{action=Index}/{id?}");

        webApplication.UseAuthorization();

        webApplication.UseEndpoints(endpoints =>
        {
            // Adds a second conventional route that sends URLs under Administrator/ to
            // HomeController. For example, /Administrator/Users maps to Home.Users, and a bare
            // /Administrator maps to Home.Index.
            endpoints.MapControllerRoute(
                "default2",
                "Administrator/{action=Index}/{id?}",
                new { controller = "Home", action = "Index" });
        });

        // The logger is null when no ILoggerFactory is registered, and the start and failure
        // messages are then skipped.
        var logger = webApplication.Services.GetService<ILoggerFactory>()?.CreateLogger("RootLogger");
        // Sets the application name in the shared configuration before the host begins serving
        // requests.
        CustomSettings<SystemSettings, PlatformConfigSection>.Config.UserApplicationName = "IDMKS";
        try
        {
            logger?.LogInformation(
                $" *** Starting web host {DateTime.Now:dd.MM.yyyy hh:mm:ss t z} *** ");
            // Run blocks until the host shuts down, so 0 is returned only after a normal stop. An
            // exception thrown from Run is logged as critical and yields 1.
            webApplication.Run();
            return 0;
        }
        catch (Exception exception)
        {
            logger?.LogCritical(exception, "Host terminated unexpectedly");
            return 1;
        }
        finally
        {
            // Flushes Serilog on both paths, so the last messages, including the critical one, are
            // written before Main returns.
            Serilog.Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Adds IDM services, a singleton MailClient and the default SCIM and KsId HTTP clients to the
    /// service collection.
    /// </summary>
    private static void IdmServiceRegister(IServiceCollection services)
    {
        services.AddIdmService();
        services.AddSingleton<MailClient>();
        services.AddDefaultScimHttpClient();
        services.AddDefaultKsIdHttpClient();
    }

    /// <summary>
    /// Only CryptoProDssService is a single instance. Every other type uses Autofac's default of a
    /// new instance per resolution.
    /// </summary>
    private static void ProjectModuleRegistrations(ContainerBuilder builder)
    {
        builder.RegisterType<CryptoProDssService>().AsSelf().SingleInstance();
        // The widget model, report converter and certificate processor registered here are the
        // classes in this project that return their inputs or fixed values without processing.
        builder.RegisterType<DummyWidgetModel>().As<IMaketWidgetModel>();
        builder.RegisterType<ReportConverter>().As<IReportConverter>();
        builder.RegisterType<ReportCertProcessor>().As<IReportCertProcessor>();
        builder.RegisterType<Allabex.IDM.Web.Adapters.AccountAdapter>().AsSelf();
        builder.RegisterType<Allabex.IDM.Web.Adapters.ActivationAdapter>().AsSelf();
        builder.RegisterType<ActivationService>().AsSelf();
        builder.RegisterType<AccountService>().AsSelf();
        builder.RegisterType<UsersService>().AsSelf();
        builder.RegisterType<PasswordService>().AsSelf();
        builder.RegisterType<ProfileService>().AsSelf();
        builder.RegisterType<LogEntryService>().AsSelf();
        // ActivationHelper resolves both as itself and as IActivationHelper.
        builder.RegisterType<ActivationHelper>().AsSelf().As<IActivationHelper>();
        builder.RegisterType<Allabex.Core.DomainModels.DummyEgrulDataLoaderProvider>()
            .As<Allabex.Core.DomainModels.IEgrulDataLoaderProvider>();
    }
}
