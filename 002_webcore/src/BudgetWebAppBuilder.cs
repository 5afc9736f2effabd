/*
 * Configures the Budget web application on top of the WebNext builder. Each override runs its base
 * step first, then adds the Budget parts: the Budget project number, the budget.json configuration
 * file and two Budget Autofac modules. Poib services and middleware are added only when the
 * configuration reports Poib enabled.
 */
using Autofac;
using Autofac.Core;
using Allabex.Budget.Autofac;
using Allabex.Core;
using Allabex.Poib.Connector;
using Allabex.Poib.Connector.Authentication;
using Allabex.Poib.Connector.Configuration;
using Allabex.WebNext.Budget;
using Allabex.Webservice.Lib;
using Allabex.WebNext;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace web_core
{
    public class BudgetWebAppBuilder : WebNextAppBuilder
    {
        protected override void Initialize(ConfigurationManager configuration, IWebHostEnvironment environment, ILogger logger)
        {
            base.Initialize(configuration, environment, logger);
            // This runs after base.Initialize, so it replaces any project number the base
            // assigned. CustomWebAppBuilder may overwrite it again, depending on the app name.
            ApplicationContext.Current.ProjectNumber = ProjectNumbers.Budget;
        }

        protected override void ConfigureAppConfiguration(IHostEnvironment environment, IConfigurationBuilder configurationBuilder)
        {
            base.ConfigureAppConfiguration(environment, configurationBuilder);
            BaseWebAppBuilder.InsertJsonConfigurationFile(configurationBuilder, "budget.json", true, true);
        }

        protected override void ConfigureServices(IServiceCollection services, ConfigurationManager configuration)
        {
            base.ConfigureServices(services, configuration);
            // The same PoibEnabled check guards the middleware in AddMiddlewares, so the Poib
            // services and the Poib middleware are either both present or both absent.
            if (configuration.PoibEnabled())
            {
                services.AddPoib(configuration);
            }
        }

        protected override void ConfigureContainer(HostBuilderContext context, ContainerBuilder builder)
        {
            base.ConfigureContainer(context, builder);
            builder.RegisterModule<BudgetModule>();
            builder.RegisterModule<WebBudgetModule>();
        }

        protected override void AddMiddlewares(IApplicationBuilder app)
        {
            base.AddMiddlewares(app);
            // Only a WebApplication exposes Configuration here, so any other IApplicationBuilder
            // skips Poib even when it is enabled.
            if (app is WebApplication webApplication && webApplication.Configuration.PoibEnabled())
            {
                // Poib requests are authorized with the "Poib" authentication scheme and the
                // "API_MIXED" policy.
                app.UsePoib(new PoibOptions
                {
                    Authorization = new PoibAuthorizationData
                    {
                        AuthenticationSchemes = "Poib",
                        Policy = "API_MIXED"
                    }
                });
            }
        }
    }
}
