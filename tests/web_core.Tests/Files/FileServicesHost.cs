using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace web_core.Tests.Files
{
    /// <summary>
    /// The stand-in for the upload and screenshot services (stubs/FileServices), started on a free port of 127.0.0.1.
    /// </summary>
    internal sealed class FileServicesHost : IAsyncDisposable
    {
        private readonly WebApplication m_app;

        private FileServicesHost(WebApplication app, FileServicesStandIn.FileServicesStandIn standIn, string url)
        {
            m_app = app;
            StandIn = standIn;
            Url = url;
        }

        public FileServicesStandIn.FileServicesStandIn StandIn { get; }

        public string Url { get; }

        public static async Task<FileServicesHost> StartAsync()
        {
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the system choose a free port. The real address appears in app.Urls only
            // after StartAsync, which is why Url is read afterwards.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            var standIn = new FileServicesStandIn.FileServicesStandIn(Path.Combine(Path.GetTempPath(), "web_core-file-services-" + Guid.NewGuid().ToString("N")));
            standIn.MapEndpoints(app);
            await app.StartAsync();
            return new FileServicesHost(app, standIn, app.Urls.First());
        }

        public async ValueTask DisposeAsync()
        {
            await m_app.StopAsync();
            await m_app.DisposeAsync();
        }
    }
}
