// Runs the stand-in for the file-storage upload service and the screenshot service
// (FileServicesStandIn.cs) as its own program on 127.0.0.1. Files are kept under --root
// (default: a folder in the system temp folder). Not compiled into the web program.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace FileServicesStandIn
{
    public static class Program
    {
        public const string DEFAULT_URL = "http://127.0.0.1:5200";

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var urls = builder.Configuration["urls"];
            if (string.IsNullOrWhiteSpace(urls))
            {
                urls = DEFAULT_URL;
            }

            builder.WebHost.UseUrls(urls);
            var root = builder.Configuration["root"] ?? Path.Combine(Path.GetTempPath(), "web_core-file-services");
            var app = builder.Build();
            new FileServicesStandIn(root).MapEndpoints(app);
            app.Run();
        }
    }
}
