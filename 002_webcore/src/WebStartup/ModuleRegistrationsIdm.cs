/*
 * Extends the core Autofac registrations for IDM with the SCIM client and SCIM service modules,
 * both built from the same configuration. Program creates this class inside ConfigureContainer and
 * calls Init on it.
 */
using Autofac;
using Allabex.Scim.Client.Autofac;
using Allabex.Scim.Service.Autofac;
using Allabex.WebNext.Core.WebStartup;
using Microsoft.Extensions.Configuration;

namespace web_core.WebStartup;

public class ModuleRegistrationsIdm : ModuleRegistrationsCore
{
    public ModuleRegistrationsIdm(IConfiguration configuration, ContainerBuilder containerBuilder)
        : base(configuration, containerBuilder)
    {
    }

    protected override void Register()
    {
        // Base registrations run first, so the SCIM modules register after the core ones.
        base.Register();
        m_containerBuilder.RegisterModule(new ScimClientModule(m_configuration));
        m_containerBuilder.RegisterModule(new ScimServiceModule(m_configuration));
    }
}
