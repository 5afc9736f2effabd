using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.SignIn
{
    /// <summary>
    /// The signin tests run one at a time and apart from the others: each starts its own processes.
    /// </summary>
    [CollectionDefinition(NAME, DisableParallelization = true)]
    public class SignInCollection
    {
        public const string NAME = "SignIn";
    }

    /// <summary>
    /// The provider stand-in (stubs/StandInServer) and the program (002_webcore) started as child
    /// processes on free 127.0.0.1 ports, the program's OpenIdConnect:Authority pointing at the
    /// stand-in. The stand-in signs in the test database's user; the program gets that user's
    /// password as PGPASSWORD, as a server process does when sessions connect without a password.
    /// </summary>
    internal sealed class SignInHost : IAsyncDisposable
    {
        private static readonly TimeSpan m_startTimeout = TimeSpan.FromSeconds(120);

        private readonly List<(Process Process, StringBuilder Output)> m_processes = new List<(Process, StringBuilder)>();

        private SignInHost()
        {
        }

        /// <summary>
        /// The program's address, ending in "/".
        /// </summary>
        public Uri ProgramUri { get; private set; }

        /// <summary>
        /// The provider's address, ending in "/".
        /// </summary>
        public Uri ProviderUri { get; private set; }

        /// <summary>
        /// Starts both and waits until they answer.
        /// </summary>
        /// <param name="providerSettings">Provider settings of the stand-in over its appsettings.json
        /// (UserName is the test database's user unless given).</param>
        /// <param name="programSettings">Settings of the program over its appsettings.json.</param>
        public static async Task<SignInHost> StartAsync(IDictionary<string, string> providerSettings = null, IDictionary<string, string> programSettings = null)
        {
            var database = new NpgsqlConnectionStringBuilder(TestDatabase.ConnectionString);
            var connection = TestDatabase.CreateConnectionSettings();
            var root = FindRepositoryRoot();
            // bin/<configuration>/net10.0: the program and the stand-in are built in the same configuration.
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

            var host = new SignInHost();
            try
            {
                host.ProviderUri = new Uri($"http://127.0.0.1:{GetUnusedPort()}/");
                var provider = new Dictionary<string, string> { ["Provider:UserName"] = database.Username };
                foreach (var setting in providerSettings ?? new Dictionary<string, string>())
                {
                    provider["Provider:" + setting.Key] = setting.Value;
                }
                host.Start(Path.Combine(root, "stubs", "StandInServer"), Path.Combine(root, "stubs", "StandInServer", "bin", configuration, "net10.0", "StandInServer.dll"),
                    host.ProviderUri, provider, null);

                host.ProgramUri = new Uri($"http://127.0.0.1:{GetUnusedPort()}/");
                var program = new Dictionary<string, string>
                {
                    ["OpenIdConnect:Authority"] = host.ProviderUri.ToString().TrimEnd('/'),
                    ["SystemSettings:Server"] = connection.Server,
                    ["SystemSettings:DataBase"] = connection.DataBase
                };
                foreach (var setting in programSettings ?? new Dictionary<string, string>())
                {
                    program[setting.Key] = setting.Value;
                }
                host.Start(Path.Combine(root, "002_webcore"), Path.Combine(root, "002_webcore", "bin", configuration, "net10.0", "web_core.dll"),
                    host.ProgramUri, program, database.Password);

                await host.WaitUntilAnswersAsync(new Uri(host.ProviderUri, ".well-known/openid-configuration"));
                await host.WaitUntilAnswersAsync(new Uri(host.ProgramUri, "metrics"));
                return host;
            }
            catch
            {
                await host.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// A browser: keeps cookies, does not follow redirects by itself.
        /// </summary>
        public HttpClient CreateBrowser()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = ProgramUri };
        }

        /// <summary>
        /// Signs the browser in: /OpenIdConnect/SignIn, the provider, /signin-oidc, up to the
        /// redirect back to the program's root.
        /// </summary>
        /// <returns>The last response: the one that sends the browser to the program's root.</returns>
        public async Task<HttpResponseMessage> SignInAsync(HttpClient browser)
        {
            var response = await browser.GetAsync("OpenIdConnect/SignIn");
            for (var hop = 0; hop < 10 && response.StatusCode == HttpStatusCode.Redirect; hop++)
            {
                var location = new Uri(ProgramUri, response.Headers.Location);
                if (location == ProgramUri)
                {
                    return response;
                }

                response = await browser.GetAsync(location);
            }

            throw new InvalidOperationException($"Sign-in did not come back to the program: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}\n{Output}");
        }

        /// <summary>
        /// What the processes wrote, for failure messages.
        /// </summary>
        public string Output => string.Join("\n", m_processes.Select(item => { lock (item.Output) { return item.Output.ToString(); } }));

        public async ValueTask DisposeAsync()
        {
            foreach (var (process, _) in m_processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                        await process.WaitForExitAsync();
                    }
                }
                catch (InvalidOperationException)
                {
                    // It has already exited.
                }

                process.Dispose();
            }

            m_processes.Clear();
        }

        private void Start(string workingDirectory, string assemblyPath, Uri url, IDictionary<string, string> settings, string databasePassword)
        {
            if (!File.Exists(assemblyPath))
            {
                throw new InvalidOperationException($"{assemblyPath} is not built.");
            }

            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(assemblyPath);
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add(url.ToString().TrimEnd('/'));
            foreach (var setting in settings)
            {
                startInfo.ArgumentList.Add($"--{setting.Key}={setting.Value}");
            }
            startInfo.Environment.Remove("ASPNETCORE_URLS");
            if (databasePassword != null)
            {
                startInfo.Environment["PGPASSWORD"] = databasePassword;
            }

            var output = new StringBuilder();
            var process = new Process { StartInfo = startInfo };
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                }
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            m_processes.Add((process, output));
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private async Task WaitUntilAnswersAsync(Uri uri)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                var watch = Stopwatch.StartNew();
                while (watch.Elapsed < m_startTimeout)
                {
                    if (m_processes.Any(item => item.Process.HasExited))
                    {
                        break;
                    }

                    try
                    {
                        using (var response = await client.GetAsync(uri))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return;
                            }
                        }
                    }
                    catch (HttpRequestException)
                    {
                    }
                    catch (TaskCanceledException)
                    {
                    }

                    await Task.Delay(250);
                }
            }

            throw new InvalidOperationException($"{uri} did not answer.\n{Output}");
        }

        private static string FindRepositoryRoot()
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "002_webcore", "web_core.csproj")))
                {
                    return directory.FullName;
                }
            }

            throw new InvalidOperationException("The repository root was not found above " + AppContext.BaseDirectory);
        }

        private static int GetUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
