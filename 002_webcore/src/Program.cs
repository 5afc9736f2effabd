/*
 * Runs the web host built by SvodWebAppBuilder, returning 0 on clean shutdown and 1 after an
 * unhandled exception.
 */
using System;
using System.Threading.Tasks;
using Allabex.Webservice.Lib;
using Serilog;

namespace web_core;

public abstract class Program
{
	public static async Task<int> Main(string[] args)
	{
		try
		{
			await BaseWebAppBuilder.CreateBuilder<SvodWebAppBuilder>(args).Build().RunAsync();
			return 0;
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex);
			Log.Fatal(ex, "Host terminated unexpectedly");
			return 1;
		}
		finally
		{
			// Runs on both paths so the fatal entry is written before exit.
			await Log.CloseAndFlushAsync();
		}
	}
}
