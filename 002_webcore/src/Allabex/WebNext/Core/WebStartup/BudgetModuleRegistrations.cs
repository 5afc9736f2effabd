/*
 * Adds budget-specific Autofac registrations on top of the shared ones from ModuleRegistrations.
 * The base registrations run first, then one shared CryptoProDssService and five feature modules
 * are added.
 */
using Autofac;
using Allabex.Budget.Autofac;
using Allabex.Security.Signing;
using Allabex.WebNext.Budget;
using Allabex.WebNext.Core.ServiceModuleRegistration;
using Allabex.WebNext.EOD.Modules;
using Allabex.WebNext.Registrations;
using Allabex.WebNext.Reports;
using Microsoft.Extensions.Configuration;

namespace Allabex.WebNext.Core.WebStartup
{
    public class BudgetModuleRegistrations : ModuleRegistrations
    {
        private readonly ContainerBuilder builder;

        public BudgetModuleRegistrations(IConfiguration configuration, ContainerBuilder containerBuilder)
            : base(configuration, containerBuilder)
        {
            builder = containerBuilder;
        }

        /// <summary>
        /// Program calls Init, not this method. Because base runs first, a service registered both
        /// here and in the base resolves to this later registration.
        /// </summary>
        protected override void Register()
        {
            base.Register();

            // SingleInstance gives one CryptoProDssService per container, shared by every
            // consumer.
            builder.RegisterType<CryptoProDssService>().AsSelf().SingleInstance();

            builder.RegisterModule(new WebEodModule());
            builder.RegisterModule(new BudgetModule());
            builder.RegisterModule(new WebReportsModule());
            builder.RegisterModule(new WebBudgetModule());
            builder.RegisterModule(new DocumentProviderModule());
        }
    }
}
