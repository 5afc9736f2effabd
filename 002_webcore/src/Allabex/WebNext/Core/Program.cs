/*
 * Starts the web host: makes an application context current with a licensing mode taken from
 * configuration, registers Autofac modules and feature services, then builds and runs the app. The
 * context is made current first because the container callback later reads it and changes it.
 * Returns 0 after a normal shutdown and 1 if the host throws.
 */
using Autofac;
using Allabex.Core;
using Allabex.WebNext.Bugzilla;
using Allabex.WebNext.ChatbotCore;
using Allabex.WebNext.Core;
using Allabex.WebNext.Core.WebStartup;
using Allabex.WebNext.FileArchive;
using Allabex.WebNext.Reports;
using Allabex.WebNext.TaskScheduler;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using web_core;

namespace Allabex.WebNext.Core
{
    public abstract class Program
    {
        public static int Main(string[] args)
        {
            var builder = HostBuilderCore.CreateBuilderCore(args);
            var configuration = builder.Configuration;

            // Licensing is switched off only for a debug build whose SystemSettings:UseLicensing
            // is false or absent. A debug build with UseLicensing true, and any non-debug build,
            // gets the default mode.
            var webAppContext = new WebApplicationContext
            {
                ProjectNumber = ProjectNumbers.Core,
                VersionFileName = "Allabex.WebNext.Core.dll",
                LicensingMode = AppStatus.IsDebug()
                    && !configuration.GetSection("SystemSettings").GetValue<bool>("UseLicensing", false) ?
                        DbClient.LicensingMode.OFF : DbClient.LicensingMode.DEFAULT
            };
            WebApplicationContext.Current = webAppContext;

            var pathInitStart = new PathConfigInitializerCore<Allabex.Core.Configuration.PlatformConfigSection>(builder);
            pathInitStart.Init(args);

            var host = builder.Host;

            new HostBuilderLogger(host).Init();
            // The callback runs later, inside Build, so these modules are registered after all the
            // service setup lines below.
            host.ConfigureContainer<ContainerBuilder>(containerBuilder =>
            {
                new BudgetModuleRegistrations(configuration, containerBuilder).Init();
                new FileArchiveModuleRegistrations(containerBuilder).Init();
                new CustomModuleRegistrations(configuration, containerBuilder).Register();
            });
            StaticInitializerCore.Init(configuration);

            var services = builder.Services;
            new HostServiceInitializerCore(services).Init();

            new ServiceProviderInitializerCore(configuration, services).ConfigureServices();
            new BudgetServiceRegistration(services, configuration).ConfigureServices();
            ReportStartup.ConfigureServices(services, configuration);
            ReportStartup.InitHibernation(builder.Configuration);
            BugzillaStartup.ConfigureServices(services, configuration);
            TaskSchedulerStartup.ConfigureServices(services, configuration);
            ChatbotStartup.ConfigureServices(services, configuration);

            var app = builder.Build();

            new BudgetWebAppBuilder(app, configuration).Init();

            var logger = app.Services.GetService<ILoggerFactory>()?.CreateLogger<Program>();


            // SetObserved keeps the runtime from escalating the exception, so it is only logged.
            // It is dropped silently if no logger could be created.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                e.SetObserved();
                logger?.LogError(e.Exception, "Fatal Error");
            };

            try
            {
                // hh is a 12-hour clock, t is the first letter of AM/PM and z is the UTC offset in
                // hours.
                logger?.LogInformation($" *** Starting web host {DateTime.Now:dd.MM.yyyy hh:mm:ss t z} *** ");

                app.Run();

                return 0;
            }
            catch (Exception ex)
            {
                logger?.LogCritical(ex, "Host terminated unexpectedly");

                return 1;
            }
            finally
            {
                // Runs on both exit paths so that buffered Serilog events reach their sinks before
                // the process ends.
                Serilog.Log.CloseAndFlush();
            }
        }
    }
}
