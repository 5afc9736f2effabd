using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Licensing;
using Allabex.Core.Registrations.ServicesExtenders;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace web_core.Tests.Data
{
    /// <summary>
    /// The licensing client registration outlives the ServiceCollection it is added to. So these
    /// tests share that state and run one at a time within this collection.
    /// </summary>
    [Collection(nameof(LicensingTests))]
    public class LicensingTests
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port. After Stop nothing listens on it, so a request to
        /// it is refused.
        /// </summary>
        private static int GetUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static CommandArguments CreateArguments(LicensingMode mode)
        {
            return new CommandArguments(TestDatabase.CreateConnectionSettings(), mode);
        }

        [Fact]
        public async Task CheckedModeIsRefusedWhenServiceIsUnreachable()
        {
            // The collection is thrown away, yet DataProvider still uses the client registered
            // here.
            new ServiceCollection().AddHttpLicensingClient($"http://127.0.0.1:{GetUnusedPort()}/");

            await Assert.ThrowsAsync<LicenseException>(() =>
                DataProvider.GetDataSetAsync(CreateArguments(LicensingMode.Http), CommandType.Text, "SELECT 1"));
        }

        [Fact]
        public async Task DisableLicensingSkipsTheService()
        {
            new ServiceCollection().AddHttpLicensingClient($"http://127.0.0.1:{GetUnusedPort()}/");
            var args = CreateArguments(LicensingMode.Http);
            // With licensing disabled on these arguments, the query runs although the service
            // cannot be reached.
            args.DisableLicensing();

            var table = await DataProvider.GetDataTableAsync(args, CommandType.Text, "SELECT 1 AS one");

            Assert.Equal(1, table.Rows[0]["one"]);
        }

        [Theory]
        [InlineData(403, "{\"licensed\":true}")]
        [InlineData(200, "{\"licensed\":false}")]
        [InlineData(200, "<html>ok</html>")]
        public async Task AnswerOtherThanAGrantIsARefusal(int status, string body)
        {
            var port = GetUnusedPort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // The listener answers exactly one request. Awaiting this task after the check
                // makes sure the answer was sent, and surfaces any error raised in the handler.
                var answered = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    // The JSON content type is sent even with the HTML body, so the refusal cannot
                    // come from the header alone.
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                });

                var client = new HttpLicensingClient($"http://127.0.0.1:{port}/");
                var answer = await client.CheckAsync(CreateArguments(LicensingMode.Http), default);
                await answered;

                Assert.False(answer.Licensed);
            }
        }
    }
}
