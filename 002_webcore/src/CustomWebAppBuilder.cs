/*
 * Extends the Budget builder with extra JSON configuration files, per-app project number and
 * AppStyle overrides, three more Autofac modules, and Swagger plus directory browsing in
 * Development. Initialize stores the host environment in a field, and AddSwagger later reads it.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Allabex.Core;
using Allabex.WebNext;
using Allabex.WebNext.MSS;
using Allabex.WebNext.SMEV;
using Allabex.WebNext.SMU;
using Allabex.Webservice.Lib;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace web_core
{
    public class CustomWebAppBuilder : BudgetWebAppBuilder
    {
        /// <summary>
        /// Путь к корневой папке с исходниками ресурсов
        /// </summary>
        private const string RESOURCES_PATH = "next-app/resources/";
        /// <summary>
        /// AddSwagger dereferences this field, so it would throw if AddSwagger ran before
        /// Initialize.
        /// </summary>
        private IWebHostEnvironment _webHostEnvironment;

        /// <summary>
        /// Adds an optional JSON source that reloads on change. If before names an existing JSON
        /// source (compared case-insensitively), the new source is inserted just ahead of it, so
        /// keys in that file override it. Otherwise, including when before is null, the new source
        /// is appended last and overrides everything added so far.
        /// </summary>
        private static void SetJsonConfigurationFile(IConfigurationBuilder configurationBuilder, string path, string before = null)
        {
            if (before != null)
            {
                var source = configurationBuilder.Sources
                    .FirstOrDefault(source => source is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource jsonSource
                                               && jsonSource.Path != null
                                               && string.Equals(jsonSource.Path, before, StringComparison.OrdinalIgnoreCase));
                if (source != null)
                {
                    var sourceIndex = configurationBuilder.Sources.IndexOf(source);
                    if (sourceIndex >= 0)
                    {
                        configurationBuilder.Sources.Insert(sourceIndex, new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource()
                        {
                            Path = path,
                            Optional = true,
                            ReloadOnChange = true
                        });
                        return;
                    }
                }
            }

            configurationBuilder.AddJsonFile(path, true, true);
        }

        protected override void ConfigureAppConfiguration(IHostEnvironment environment, IConfigurationBuilder configurationBuilder)
        {
            base.ConfigureAppConfiguration(environment, configurationBuilder);
            // In Development, custom.json goes before appsettings.Development.json, which
            // therefore overrides it. Then custom.Development.json is appended and overrides both.
            // In any other environment, custom.json is simply appended.
            var appSettingsFile = environment.IsDevelopment() ? "appsettings.Development.json"
                  : environment.IsProduction() ? "appsettings.Production.json"
                  : null;
            SetJsonConfigurationFile(configurationBuilder, "custom.json", appSettingsFile);
            if (environment.IsDevelopment())
            {
                SetJsonConfigurationFile(configurationBuilder, "custom.Development.json", null);
            }
            else if (environment.IsProduction())
            {
                SetJsonConfigurationFile(configurationBuilder, "custom.Production.json", null);
            }
        }

        protected override void Initialize(ConfigurationManager configuration, IWebHostEnvironment environment, ILogger logger)
        {
            _webHostEnvironment = environment;
            base.Initialize(configuration, environment, logger);
            // Only these two app names change the Budget project number. They also rewrite
            // AppStyle in the live configuration; for example, BaseUrl becomes
            // "next-app/resources/msu".
            switch (ApplicationContext.Current.AppName)
            {
                case "Самоуправление-WEB":
                    ApplicationContext.Current.ProjectNumber = ProjectNumbers.MSU;
                    var msuSection = configuration.GetSection("AppStyle");
                    msuSection["Type"] = "99";
                    msuSection["BaseUrl"] = RESOURCES_PATH + "msu";
                    break;

                case "Собственность-WEB":
                    ApplicationContext.Current.ProjectNumber = ProjectNumbers.MSS;
                    var section = configuration.GetSection("AppStyle");
                    section["Type"] = "99";
                    section["BaseUrl"] = RESOURCES_PATH + "mss";
                    break;
            }
        }

        protected override void AddSwagger(IServiceCollection serviceCollection)
        {
            base.AddSwagger(serviceCollection);
            if (_webHostEnvironment.IsDevelopment())
            {
                var type = typeof(BaseWebAppBuilder);
                // If no non-public instance AddSwagger is found on BaseWebAppBuilder, only
                // base.AddSwagger's registrations remain and directory browsing is skipped.
                var method = type.GetMethod("AddSwagger", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    return;
                }

                // A delegate built from the raw function pointer calls exactly that implementation
                // on this instance without virtual dispatch. If this override overrides that
                // method, method.Invoke would re-enter this override and recurse.
                var addSwagger = (Action<IServiceCollection>)Activator.CreateInstance(typeof(Action<IServiceCollection>), this, method.MethodHandle.GetFunctionPointer());
                if (addSwagger == null)
                {
                    return;
                }

                addSwagger.Invoke(serviceCollection);
                serviceCollection.AddDirectoryBrowser();
            }
        }

        protected override void ConfigureContainer(HostBuilderContext context, ContainerBuilder containerBuilder)
        {
            base.ConfigureContainer(context, containerBuilder);
            // These modules are registered after the Budget modules, so under Autofac's
            // last-registration-wins rule their registrations become the defaults for shared
            // services.
            containerBuilder.RegisterModule(new Allabex.WebNext.SMU.WebModule());
            containerBuilder.RegisterModule(new Allabex.WebNext.SMEV.WebModule());
            containerBuilder.RegisterModule(new Allabex.WebNext.MSS.WebModule());
        }
    }
}
