/*
 * Runs the web program in process through WebApplicationFactory and wires it to a StandInServer
 * child process that serves both the SMEV 3 address and the ROI service address. The constructor
 * picks a free loopback port, finds the repository root by walking up from the test output folder,
 * and starts the StandInServer build of the same configuration. It then polls the child until it
 * answers, saves the database's ROI address setting and replaces it with the StandInServer one.
 * Tests get an authorized clientId from OpenSessionAsync and pass it to LoadAsync, PostAsync or
 * PostJsonAsync. Disposal writes back the saved ROI setting and kills the child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Smev
{
    /// <summary>
    /// This is the xUnit collection definition. Test classes marked with NAME share one SmevHost
    /// instance and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition(NAME)]
    public class SmevCollection : ICollectionFixture<SmevHost>
    {
        public const string NAME = "Smev";
    }

    /// <summary>
    /// The program's own host, talking to the stand-in server (stubs/StandInServer, started as a child process on a
    /// free 127.0.0.1 port) as its SMEV 3 interchange and Rosreestr Online; signed-in sessions for the test database's
    /// user and form posts with the session's clientId header.
    /// </summary>
    public sealed class SmevHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The child process is started in the constructor and killed, together with its process
        /// tree, on dispose.
        /// </summary>
        private readonly Process m_standIn;
        /// <summary>
        /// Holds the ROI address read from the database before it is overwritten, and it is written
        /// back when the host stops.
        /// </summary>
        private readonly string m_roiAddress;

        public SmevHost()
        {
            // The OS-chosen loopback port from GetUnusedPort is handed to the child through --urls
            // and also used for StandInUri.
            var port = GetUnusedPort();
            StandInUri = new Uri($"http://127.0.0.1:{port}/");
            var root = AppContext.BaseDirectory;
            // Walks up from the output folder until it finds a directory containing
            // 002_webcore/web_core.csproj. GetDirectoryName returns null at the filesystem root,
            // and that ends the search with an exception.
            while (!File.Exists(Path.Combine(root, "002_webcore", "web_core.csproj")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new InvalidOperationException("No repository root.");
            }

            // Gets the build configuration folder name. For example, .../bin/Debug/net10.0/ is
            // trimmed to .../bin/Debug/net10.0, whose parent .../bin/Debug gives Debug, so the
            // StandInServer dll comes from the same configuration.
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            var directory = Path.Combine(root, "stubs", "StandInServer");
            // UseShellExecute must be false for output redirection, and BeginOutputReadLine keeps
            // draining that output so the child never blocks on a full pipe.
            m_standIn = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(directory, "bin", configuration, "net10.0", "StandInServer.dll"), "--urls", StandInUri.ToString().TrimEnd('/') },
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            m_standIn.BeginOutputReadLine();
            using (var client = new HttpClient())
            {
                // Polls a ROI objects URL, waiting 100 ms after each failed attempt. The exception
                // filter stops catching once attempt reaches 200 or the child has exited, so a
                // broken StandInServer fails the fixture instead of hanging it.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        // The waits here are synchronous because a constructor cannot await, and
                        // EnsureSuccessStatusCode turns a non-success status into the
                        // HttpRequestException that the loop catches.
                        client.GetAsync(new Uri(StandInUri, "roi/objects?cadNum=0")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                        break;
                    }
                    catch (HttpRequestException) when (attempt < 200 && !m_standIn.HasExited)
                    {
                        Task.Delay(100).GetAwaiter().GetResult();
                    }
                }
            }

            // Saves the uid 0 ROI SERVICE_ADDRESS value before switching it to the StandInServer's
            // roi path.
            m_roiAddress = (string)TestDatabase.ScalarAsync("SELECT value FROM dbo.user_nastr WHERE uid = 0 AND obj_code = 'ROI' AND sname = 'SERVICE_ADDRESS'").GetAwaiter().GetResult();
            SetRoiAddressAsync(new Uri(StandInUri, "roi").ToString()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Points the Rosreestr Online loader (system setting ROI SERVICE_ADDRESS) at an address.
        /// </summary>
        public static Task SetRoiAddressAsync(string address)
        {
            // $1 is a positional parameter passed to TestDatabase.ScalarAsync. The WHERE clause
            // matches the same row the constructor read.
            return TestDatabase.ScalarAsync("UPDATE dbo.user_nastr SET value = $1 WHERE uid = 0 AND obj_code = 'ROI' AND sname = 'SERVICE_ADDRESS'", address);
        }

        /// <summary>
        /// POST /Core/Load with the action's url and its parameters: the answer's status and JSON.
        /// </summary>
        public async Task<(HttpStatusCode Status, JToken Body)> LoadAsync(string clientId, string url, object loadParams)
        {
            // Each call uses a new client from the factory, and the /Core/Load request itself is
            // built by Dispatch.DispatchFactory.LoadAsync.
            var response = await Dispatch.DispatchFactory.LoadAsync(CreateClient(), clientId, url, loadParams);
            var body = await response.Content.ReadAsStringAsync();
            // An empty body gives a null Body rather than a parse error.
            return (response.StatusCode, body.Length == 0 ? null : JToken.Parse(body));
        }

        /// <summary>
        /// The stand-in's address, ending in "/".
        /// </summary>
        public Uri StandInUri { get; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The program's Smev3:Address setting is set to the StandInServer's smev3 path.
            // StandInUri ends in "/", so the relative Uri resolves beneath it.
            builder.UseSetting("Smev3:Address", new Uri(StandInUri, "smev3").ToString());
        }

        /// <summary>
        /// Opens and saves an authorized session for the test database's user, as sign-in does.
        /// </summary>
        public async Task<string> OpenSessionAsync()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var settings = TestDatabase.CreateConnectionSettings();
            // The session is built on the running app's own IUserSessionStorage, so it is saved in
            // the storage the app's services use.
            var session = new UserSession(Services.GetRequiredService<IUserSessionStorage>());
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null, null, false, null);
            // The session is marked authorized before Save, so the stored session is already
            // signed in.
            session.Authorized = true;
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// POSTs form fields to the action with the session's clientId header.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(string clientId, string path, params (string Name, string Value)[] fields)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)))
            };
            // The clientId goes in a request header, not in the form fields.
            request.Headers.Add("clientId", clientId);
            return await CreateClient().SendAsync(request);
        }

        /// <summary>
        /// The action's JSON answer; fails on any other status than 200.
        /// </summary>
        public async Task<JToken> PostJsonAsync(string clientId, string path, params (string Name, string Value)[] fields)
        {
            var response = await PostAsync(clientId, path, fields);
            var body = await response.Content.ReadAsStringAsync();
            // On failure, the message carries the numeric status and the body.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode}: {body}");
            return JToken.Parse(body);
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose and DisposeAsync both call StopStandIn. Its HasExited check keeps a second
            // call from killing again, though the ROI setting is written back on every call.
            StopStandIn();
            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync()
        {
            StopStandIn();
            return base.DisposeAsync();
        }

        private void StopStandIn()
        {
            // The ROI setting is restored first, so the database is left as it was found even when
            // the child has already exited.
            SetRoiAddressAsync(m_roiAddress).GetAwaiter().GetResult();
            if (!m_standIn.HasExited)
            {
                // Kill(true) ends the child's whole process tree, and WaitForExit holds up
                // disposal until the child has gone.
                m_standIn.Kill(true);
                m_standIn.WaitForExit();
            }
        }

        private static int GetUnusedPort()
        {
            // Binding to port 0 lets the OS choose a free loopback port, which is read back from
            // LocalEndpoint before the listener stops and releases it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
