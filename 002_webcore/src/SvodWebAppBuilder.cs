/*
 * Extends the shared WebNext host builder for the Svod project: each override first runs the base
 * step, then adds svod.json to configuration, registers WebSvodModule in the Autofac container,
 * and sets Svod-specific process flags during initialization.
 */
using System;
using Autofac;
using Allabex.Core;
using Allabex.Svod.Utils;
using Allabex.Webservice.Lib;
using Allabex.WebNext;
using Allabex.WebNext.Svod;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace web_core
{
	public class SvodWebAppBuilder : WebNextAppBuilder
	{
		protected override void ConfigureAppConfiguration(IHostEnvironment environment, IConfigurationBuilder configurationBuilder)
		{
			base.ConfigureAppConfiguration(environment, configurationBuilder);

			InsertJsonConfigurationFile(configurationBuilder, "svod.json", true, true);
		}

		protected override void ConfigureContainer(HostBuilderContext context, ContainerBuilder builder)
		{
			base.ConfigureContainer(context, builder);

			builder.RegisterModule<WebSvodModule>();
		}

		protected override ProjectNumbers ProjectNumber => ProjectNumbers.Svod;

		protected override void Initialize(ConfigurationManager configuration, IWebHostEnvironment environment, ILogger logger)
		{
			// Set before base initialization, so the switch is already in place for any code that
			// base step reaches.
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

			base.Initialize(configuration, environment, logger);

			SvodApplication.IsWebNext = true;
		}
	}
}
