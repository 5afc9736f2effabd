/*
 * Exercises query tracing in two forms. One is a live trace whose captured queries the server
 * pushes over a SignalR hub; the other is trace files that are started, stopped, listed,
 * downloaded and deleted by name. The live-trace tests share one helper. It opens a hub connection
 * for an admin session, initialises and starts a trace under a grid id, and makes an unrelated
 * call that reads the database. It then waits for the first push and cleans the trace up
 * afterwards. Sessions come from the shared AdminFactory, which hands out one per kind of user, so
 * the sysadmin test and the plain admin tests run under different client ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Admin
{
    /// <summary>
    /// The live trace of the program's own queries (/SQLTrace, pushed through SignalR) and the
    /// server-side trace files (/SqlTraceFile over the stand-in trace catalogue).
    /// </summary>
    public class SqlTraceTests : IClassFixture<AdminFactory>
    {
        private readonly AdminFactory m_factory;

        public SqlTraceTests(AdminFactory factory)
        {
            m_factory = factory;
        }

        private HubConnection Connect(string clientId)
        {
            // The hub client talks to the in-memory test server through the handler it creates.
            // Long polling needs only plain HTTP requests, which that handler can carry. The
            // Newtonsoft protocol lets the pushed queries bind to JObject.
            return new HubConnectionBuilder()
                .WithUrl(new Uri(m_factory.Server.BaseAddress, "SignalRHub?clientId=" + clientId), options =>
                {
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => m_factory.Server.CreateHandler();
                })
                .AddNewtonsoftJsonProtocol()
                .Build();
        }

        /// <summary>
        /// Starts a live trace under gid, runs another call that queries the database and waits
        /// for the queries pushed to the client.
        /// </summary>
        private async Task<(string Gid, List<JObject> Queries)> TraceAnotherCallAsync(string gid, string init = "SQLTrace/Init",
            string url = "UsersGroups/GetUsersTree", object loadParams = null, Func<string, Dictionary<int, JObject>, Task> beforeClean = null)
        {
            // This starts the host first, because Connect reads Server.
            _ = m_factory.Client;
            var clientId = await m_factory.OpenSessionAsync();
            var connection = Connect(clientId);
            // Only the first push completes this source, since TrySetResult ignores later ones.
            // Continuations run asynchronously, so the test does not resume inside the hub's
            // receive callback.
            var pushed = new TaskCompletionSource<(string, Dictionary<int, JObject>)>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.On<Dictionary<int, JObject>, string>("SQLTrace", (queries, key) => pushed.TrySetResult((key, queries)));
            // The connection is up before the trace is started, so the first push already has a
            // listener.
            await connection.StartAsync();
            try
            {
                var initialized = await m_factory.LoadAsync(clientId, init, new { gid });
                var start = await m_factory.LoadAsync(clientId, "SQLTrace/Start", new { gid });
                // The traced call is a separate request, so the push shows the queries of a call
                // other than the one that started tracing. By default this is the users tree in
                // AdvancedNodes mode.
                var call = await m_factory.LoadAsync(clientId, url, loadParams ?? new { mode = "AdvancedNodes", objCode = "" });
                // Waits at most 30 seconds; after that WaitAsync throws a TimeoutException and the
                // test fails.
                var (key, queries) = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(30));
                if (beforeClean != null)
                {
                    // This runs while the trace still exists, before Clean removes it.
                    await beforeClean(clientId, queries);
                }

                await m_factory.LoadAsync(clientId, "SQLTrace/Clean", new { gid });

                Assert.Equal(HttpStatusCode.OK, initialized.StatusCode);
                Assert.Equal(HttpStatusCode.OK, start.StatusCode);
                Assert.Equal(HttpStatusCode.OK, call.StatusCode);
                // The key is the grid id the server pushed with the queries; the dictionary's own
                // keys are dropped.
                return (key, queries.Values.ToList());
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        [Fact]
        public async Task ALiveTraceShowsTheQueriesOfAnotherCall()
        {
            var (gid, queries) = await TraceAnotherCallAsync("grid1");

            Assert.Equal("grid1", gid);
            var query = queries.Single(q => ((string)q["CommandText"]).Contains("dbo.users_groups"));
            // Besides the SQL, each pushed query reports the database, the bound parameter values
            // by name ($1) and the calling method.
            Assert.StartsWith("SELECT g.link, 0 AS parent_link", (string)query["QueryText"]);
            Assert.Equal(TestDatabase.CreateConnectionSettings().DataBase, (string)query["DataBaseName"]);
            Assert.Equal(true, (bool)query["ParameterValues"]["$1"]);
            Assert.Contains("UsersGroupsAdapter.LoadOutcomeAsync", (string)query["CallingMethodName"]);
        }

        [Fact]
        public async Task ATraceWithoutAGridIdIsPushedToo()
        {
            // An empty grid id is accepted, and the push comes back keyed by "".
            var (gid, queries) = await TraceAnotherCallAsync("");

            Assert.Equal("", gid);
            Assert.Contains(queries, q => ((string)q["CommandText"]).Contains("dbo.users_groups"));
        }

        [Fact]
        public async Task ATraceIsSavedToAFile()
        {
            string saved = null;
            await TraceAnotherCallAsync("grid2", beforeClean: async (clientId, queries) =>
            {
                // The pushed queries are posted back as JSON under the same grid id. The response
                // body is the saved trace text.
                var response = await m_factory.PostFormAsync(clientId, "/SQLTrace/Save", ("gid", "grid2"), ("traceJson", JObject.FromObject(queries).ToString()));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                saved = await response.Content.ReadAsStringAsync();
            });

            // The assertion is made after the helper returns, so the lambda only captures the
            // body.
            Assert.Contains("dbo.users_groups", saved);
        }

        [Fact]
        public async Task TheDataCacheTraceShowsTheListCacheQueries()
        {
            // InitCacheTrace, used in place of Init, traces the list-cache queries. Closing a
            // cache name that does not exist still produces a registry query.
            var (gid, queries) = await TraceAnotherCallAsync("cache", "SQLTrace/InitCacheTrace", "BPMSTreeList/Close", new { cache = "no-such-cache" });

            Assert.Equal("cache", gid);
            Assert.Contains(queries, q => ((string)q["CommandText"]).Contains("list_cache.registry"));
        }

        [Fact]
        public async Task ATraceFilesEventsAreListedAndSaved()
        {
            // Trace files need a sysadmin session, which is separate from the admin session the
            // other tests share.
            var clientId = await m_factory.OpenSessionAsync(isSysAdmin: true);
            var file = "trace_" + Guid.NewGuid().ToString("N");

            // The JSON returned by Start is passed back unchanged as the outcome of Stop and of
            // Delete. The unique file name picks this trace out of the list.
            var started = await AdminFactory.ReadJsonAsync(await m_factory.LoadAsync(clientId, "SqlTraceFile/Start", new { key = "", outcome = new { TracingFile = file } }));
            await m_factory.LoadAsync(clientId, "UsersGroups/GetUsersTree", new { mode = "AdvancedNodes", objCode = "" });
            var stopped = await m_factory.LoadAsync(clientId, "SqlTraceFile/Stop", new { key = "", outcome = started });
            var list = await AdminFactory.ReadJsonAsync(await m_factory.LoadAsync(clientId, "SqlTraceFile/LoadOutcome", new { key = "" }));
            var saved = await m_factory.PostFormAsync(clientId, "/SqlTraceFile/SaveFile", ("key", ""), ("file", file));
            var deleted = await m_factory.LoadAsync(clientId, "SqlTraceFile/Delete", new { key = "", outcome = started });
            var afterDelete = await AdminFactory.ReadJsonAsync(await m_factory.LoadAsync(clientId, "SqlTraceFile/LoadOutcome", new { key = "" }));

            // The response body becomes the failure message.
            Assert.True(stopped.StatusCode == HttpStatusCode.OK, await stopped.Content.ReadAsStringAsync());
            var trace = list["Data"]["Table"].Single(t => (string)t["tracing_file"] == file);
            // The stopped trace is expected with status 0 and at least one recorded event.
            Assert.Equal(0, (int)trace["status"]);
            Assert.True((int)trace["event_count"] > 0);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // SaveFile answers with a zip that holds exactly one entry, the trace text.
            using (var archive = new ZipArchive(new MemoryStream(await saved.Content.ReadAsByteArrayAsync())))
            using (var reader = new StreamReader(archive.Entries.Single().Open()))
            {
                Assert.Contains("dbo.users_groups", await reader.ReadToEndAsync());
            }
            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.DoesNotContain(afterDelete["Data"]["Table"], t => (string)t["tracing_file"] == file);
        }

        [Fact]
        public async Task TraceFilesAreForTheSystemAdministratorOnly()
        {
            var clientId = await m_factory.OpenSessionAsync(isSysAdmin: false);

            var response = await m_factory.LoadAsync(clientId, "SqlTraceFile/LoadOutcome", new { key = "" });

            // Without the sysadmin flag, the list is refused with 400 and a message addressed to
            // the system administrator.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("системному администратору", (string)(await AdminFactory.ReadJsonAsync(response))["Message"]);
        }
    }
}
