/*
 * Checks that progress reported inside an action run through /Core/Load is pushed over SignalR to
 * a hub connection opened with the same client id. The test connects to the hub first and
 * registers a Progress handler that completes a completion source. It then calls
 * DispatchProbe/Progress with a fixed request id. Finally it compares the pushed request id,
 * percent and text with what the action reported.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace web_core.Tests.Dispatch
{
    /// <summary>
    /// Progress of an action run through POST /Core/Load reaches the client's SignalR connection.
    /// </summary>
    public class ProgressTests : IClassFixture<DispatchFactory>
    {
        private readonly DispatchFactory m_factory;

        public ProgressTests(DispatchFactory factory)
        {
            m_factory = factory;
        }

        [Fact]
        public async Task ProgressIsPushedToTheClientsConnection()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            // The client id goes into the hub URL's query string; it is the same id the load call
            // sends in its header.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(m_factory.Server.BaseAddress, "SignalRHub?clientId=" + clientId), options =>
                {
                    // Long polling through the test server's own handler keeps the connection
                    // inside the in-memory server, which has no real network socket.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => m_factory.Server.CreateHandler();
                })
                .Build();
            var progress = new TaskCompletionSource<(string, int, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.On<string, int, string>("Progress", (rid, percent, state) => progress.TrySetResult((rid, percent, state)));
            await connection.StartAsync();
            try
            {
                var response = await DispatchFactory.LoadAsync(client, clientId, "/DispatchProbe/Progress", new { text = "Половина" }, "rid-progress");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("done", await response.Content.ReadAsStringAsync());
                // The push can arrive after the HTTP response, so it is awaited with a 30 second
                // limit rather than read at once.
                var (pushedRid, percent, state) = await progress.Task.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal("rid-progress", pushedRid);
                Assert.Equal(50, percent);
                Assert.Equal("Половина", state);
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }
    }
}
