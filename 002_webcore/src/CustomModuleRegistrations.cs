/*
 * Before registering the Smev3 module and the SMU, SMEV and MSS web modules, switches the project
 * number and the AppStyle settings to match the running application name. Only two names are
 * recognised; for any other, the Core project number set at startup and the configured style stay
 * unchanged.
 */
using Autofac;
using Allabex.Core;
using Allabex.SMEV.DomainModels.Smev3;
using Allabex.WebNext.Core;
using Microsoft.Extensions.Configuration;

namespace web_core
{
    public class CustomModuleRegistrations
    {
        private const string STYLE_BASE_URL = "next-app/resources/";

        private readonly IConfiguration m_configuration;
        private readonly ContainerBuilder m_containerBuilder;

        public CustomModuleRegistrations(IConfiguration configuration, ContainerBuilder containerBuilder)
        {
            m_configuration = configuration;
            m_containerBuilder = containerBuilder;
        }

        private void configure()
        {
            string appName = ApplicationContext.Current.AppName;

            var style = m_configuration.GetSection("AppStyle");

            // Example: for "Самоуправление-WEB" the project becomes Msu, AppStyle:Type is set to
            // 99 and AppStyle:BaseUrl to next-app/resources/msu.
            switch (appName)
            {
                case "Собственность-WEB":
                    WebApplicationContext.Current.ProjectNumber = ProjectNumbers.Mss;
                    // Setting a value through the section indexer writes it into the loaded
                    // configuration, so later readers of AppStyle see these values instead of the
                    // ones from the config files.
                    style["Type"] = "99";
                    style["BaseUrl"] = $"{STYLE_BASE_URL}mss";
                    break;

                case "Самоуправление-WEB":
                    WebApplicationContext.Current.ProjectNumber = ProjectNumbers.Msu;
                    style["Type"] = "99";
                    style["BaseUrl"] = $"{STYLE_BASE_URL}msu";
                    break;
            }

            return;
        }

        public void Register()
        {
            // configure runs first so that the project number and style are already switched when
            // the modules are created.
            configure();

            m_containerBuilder.RegisterModule(new Smev3Module(false));

            m_containerBuilder.RegisterModule(new Allabex.WebNext.SMU.WebModule());

            m_containerBuilder.RegisterModule(new Allabex.WebNext.SMEV.WebModule());

            m_containerBuilder.RegisterModule(new Allabex.WebNext.MSS.WebModule());
        }
    }
}
