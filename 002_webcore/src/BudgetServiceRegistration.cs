/*
 * Extends the shared service registrations. After the base registrations it adds the Poib
 * connector services, but only when configuration reports Poib as enabled; otherwise nothing
 * beyond the base is added.
 */
using Allabex.Poib.Connector;
using Allabex.WebNext.Registrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace web_core
{
    public class BudgetServiceRegistration : ServiceRegistration
    {
        private readonly IServiceCollection m_services;
        private readonly IConfiguration m_configuration;

        public BudgetServiceRegistration(IServiceCollection services, IConfiguration configuration)
            : base(services, configuration)
        {
            m_services = services;
            m_configuration = configuration;
        }

        public override void ConfigureServices()
        {
            base.ConfigureServices();
            if (m_configuration.PoibEnabled())
                m_services.AddPoib(m_configuration);
        }
    }
}
