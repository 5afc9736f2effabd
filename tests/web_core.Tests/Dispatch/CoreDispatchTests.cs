/*
 * Exercises the dispatcher end to end on a DispatchFactory host shared by the whole class. Each
 * test opens a fresh session and posts through DispatchFactory.LoadAsync or PostAsync, with the
 * session id in the clientId header. Requests reach real controllers such as Poll, or
 * DispatchProbeController, whose static Waiting and Stored dictionaries let a test look inside a
 * running action. The tests cover parameter binding by name, errors answered as 400 with an
 * exception type or message, and actions that return no value. They also cover cancellation by
 * request id, the licence check, and calls made without a session.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using web_core.Models;
using web_core.Models.Core;
using web_core.Services.Long;
using Xunit;

namespace web_core.Tests.Dispatch
{
    /// <summary>
    /// POST /Core/Load, POST /Core/CancelTask and /Poll through the running program.
    /// </summary>
    public class CoreDispatchTests : IClassFixture<DispatchFactory>
    {
        private readonly DispatchFactory m_factory;

        public CoreDispatchTests(DispatchFactory factory)
        {
            m_factory = factory;
        }

        [Fact]
        public async Task LoadRunsTheControllerActionForTheSession()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            var storage = m_factory.Services.GetRequiredService<ISessionStorage>();
            // The task info is put straight into session storage under this session. GetStatus can
            // then read it back without any task actually running.
            await storage.PutAsync(clientId, "task1", new LongTaskInfo { Id = "task1", Progress = "half" });

            // GetStatus is reached through /Core/Load, with taskId sent as a JSON parameter rather
            // than in a query string.
            var response = await DispatchFactory.LoadAsync(client, clientId, "/Poll/GetStatus", new { taskId = "task1" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("half", (string)result["Progress"]);
        }

        [Fact]
        public async Task PollGivesTheProgressOfAPolledLongTask()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            var storage = m_factory.Services.GetRequiredService<ISessionStorage>();
            // RunContinuationsAsynchronously keeps SetResult from running the awaiting test code
            // inline on the long task's own thread.
            var reported = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The task reports progress, signals that it has done so, and then waits on release.
            // It is therefore still running while the status is polled.
            var info = m_factory.Services.GetRequiredService<ILongTaskRunner>().Execute(async (taskInfo, cts) =>
            {
                new LongTaskHandler(clientId, taskInfo, storage).Report("Обработано 5 из 10");
                reported.SetResult(true);
                await release.Task;
            }, "Проверка", true);
            // Awaiting this guarantees the progress text has been stored before the poll asks for
            // it.
            await reported.Task;

            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "/Poll/GetStatus?taskId=" + info.Id);
            request.Headers.Add("clientId", clientId);
            var response = await client.SendAsync(request);
            // Release comes only after the response has arrived, so the task is still live during
            // the poll and can finish afterwards.
            release.SetResult(true);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var status = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(info.Id, (string)status["Id"]);
            Assert.Equal("Обработано 5 из 10", (string)status["Progress"]);
        }

        [Fact]
        public async Task ParametersAreBoundByName()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            // Name differs in case from the action's parameter name, and flag is not sent at all.
            // The answer should therefore show name bound regardless of case and flag at its
            // default of true. filter should arrive as its JSON text, and data as a DataSet whose
            // table t has 2 rows.
            var loadParams = new
            {
                Name = "a",
                count = 3,
                filter = new { x = 1 },
                data = new { t = new[] { new { a = 1 }, new { a = 2 } } }
            };

            // The url is lower case while the controller is DispatchProbe, so this call also
            // relies on the dispatcher matching controller and action names regardless of case.
            var response = await DispatchFactory.LoadAsync(client, clientId, "/dispatchprobe/describe", loadParams);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("a", (string)result["name"]);
            Assert.Equal(3, (int)result["count"]);
            Assert.Equal("{\"x\":1}", (string)result["filter"]);
            Assert.Equal(2, (int)result["rows"]);
            Assert.True((bool)result["flag"]);
            // The expected user is the name of the session opened above, and clientId is that
            // session's own id.
            Assert.Equal("web_core", (string)result["user"]);
            Assert.Equal(clientId, (string)result["clientId"]);
        }

        [Fact]
        public async Task UnknownUrlIsABadRequest()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();

            var response = await DispatchFactory.LoadAsync(client, clientId, "/NoSuchThing/Run", new { });

            // An unknown controller or action comes back as status 400 with ExceptionType
            // SoftException.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var error = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("SoftException", (string)error["ExceptionType"]);
        }

        [Fact]
        public async Task FailingActionIsABadRequestWithItsError()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();

            var response = await DispatchFactory.LoadAsync(client, clientId, "/DispatchProbe/Fail", new { });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var error = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("probe failure", (string)error["Message"]);
            // Besides the thrown message, the error answer carries an Id.
            Assert.NotNull((string)error["Id"]);
        }

        [Theory]
        [InlineData("/DispatchProbe/Store")]
        [InlineData("/DispatchProbe/StoreLater")]
        public async Task ActionWithoutAValueRunsAndAnswersNull(string url)
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            var key = Guid.NewGuid().ToString("N");

            var response = await DispatchFactory.LoadAsync(client, clientId, url, new { key, text = "saved" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("null", await response.Content.ReadAsStringAsync());
            Assert.Equal("saved", DispatchProbeController.Stored[key]);
        }

        [Fact]
        public async Task CancelTaskCancelsTheRunningTaskOfItsRidOnlyForASession()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            var key = Guid.NewGuid().ToString("N");
            var rid = Guid.NewGuid().ToString("N");
            // The completion source is created before the request, so the test and Wait share it
            // whichever of them reaches the key first. Wait completes it with its cancellation
            // token.
            var started = DispatchProbeController.Waiting.GetOrAdd(key, _ => new TaskCompletionSource<CancellationToken>());

            var load = DispatchFactory.LoadAsync(client, clientId, "/DispatchProbe/Wait", new { key }, rid);
            // Once this completes, Wait holds its token and is blocked on an infinite delay.
            var token = await started.Task;

            // Without a clientId header the cancel call still answers 200, but the running task's
            // token stays uncancelled.
            var withoutSession = await DispatchFactory.PostAsync(client, null, "/Core/CancelTask", new { rid });
            Assert.Equal(HttpStatusCode.OK, withoutSession.StatusCode);
            Assert.False(token.IsCancellationRequested);

            var cancel = await DispatchFactory.PostAsync(client, clientId, "/Core/CancelTask", new { rid });
            Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
            Assert.True(token.IsCancellationRequested);

            // A cancelled load answers 200 with an empty body, not the "finished" the action would
            // have returned.
            var response = await load;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(string.Empty, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DataSourceKeyKeepsTheLicenceCheck()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();
            // LicensingMode is application-wide state. It is saved here and restored in finally so
            // later tests see the mode the host started with.
            var applicationMode = ApplicationContext.Current.LicensingMode;
            // The mode of a Release build, or of a Debug build with UseLicensing = true.
            ApplicationContext.Current.LicensingMode = LicensingMode.Http;
            try
            {
                // loadParams is already JSON text here, because this body is posted as is and does
                // not go through LoadAsync.
                var body = new { url = "/WorkScheduler/LoadOutcome", loadParams = "{}", dataSourceKey = "unknown" };
                var response = await DispatchFactory.PostAsync(client, clientId, "/Core/Load", body);

                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                var error = JObject.Parse(await response.Content.ReadAsStringAsync());
                // Under Http licensing, an unknown dataSourceKey is refused with status 400 and a
                // message that starts with the no-licence text.
                Assert.StartsWith("Нет лицензии", (string)error["Message"]);
            }
            finally
            {
                ApplicationContext.Current.LicensingMode = applicationMode;
            }
        }

        [Fact]
        public async Task CallWithoutSessionIsRefused()
        {
            var client = m_factory.CreateClient();

            // No client id: the action is not run and the result is empty.
            var noClient = await DispatchFactory.LoadAsync(client, null, "/DispatchProbe/Describe", new { name = "a" });
            Assert.Equal(HttpStatusCode.OK, noClient.StatusCode);
            Assert.Equal("null", await noClient.Content.ReadAsStringAsync());

            // A client id with no session: an action that needs the signed-in user fails.
            var noSession = await DispatchFactory.LoadAsync(client, Guid.NewGuid().ToString("N"), "/DispatchProbe/WhoAmI", new { });
            // The refusal is a 400 whose body names the exception type.
            Assert.Equal(HttpStatusCode.BadRequest, noSession.StatusCode);
            var error = JObject.Parse(await noSession.Content.ReadAsStringAsync());
            Assert.Equal("AuthorizationException", (string)error["ExceptionType"]);
        }

        [Fact]
        public async Task LoadWithoutParametersGivesAnEmptyResult()
        {
            var client = m_factory.CreateClient();
            var clientId = await m_factory.OpenSessionAsync();

            // Null loadParams is sent as a null field. The answer is then an empty body, unlike
            // the "null" body returned when the client id is missing.
            var response = await DispatchFactory.LoadAsync(client, clientId, "/DispatchProbe/Describe", null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(string.Empty, await response.Content.ReadAsStringAsync());
        }
    }
}
