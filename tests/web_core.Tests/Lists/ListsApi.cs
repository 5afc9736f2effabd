using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using web_core.Tests.Dispatch;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// Requests to the running program with a session's clientId: conventional routes and POST /Core/Load.
    /// </summary>
    internal static class ListsApi
    {
        /// <summary>
        /// GET on a conventional route; the answer must be 200 with JSON.
        /// </summary>
        public static async Task<JToken> GetJsonAsync(this DeskHost host, string clientId, string path)
        {
            var response = await host.SendAsync(clientId, HttpMethod.Get, path);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body}");
            return JToken.Parse(body);
        }

        /// <summary>
        /// POST /Core/Load; the answer must be 200 with JSON.
        /// </summary>
        public static async Task<JToken> LoadJsonAsync(this DeskHost host, string clientId, string url, object loadParams)
        {
            var (status, body) = await host.LoadAsync(clientId, url, loadParams);
            Assert.True(status == HttpStatusCode.OK, $"{url}: {(int)status} {body}");
            return JToken.Parse(body);
        }

        /// <summary>
        /// POST /Core/Load expecting the action's error: the message of the error the program answers with.
        /// </summary>
        public static async Task<string> LoadErrorAsync(this DeskHost host, string clientId, string url, object loadParams)
        {
            var (status, body) = await host.LoadAsync(clientId, url, loadParams);
            Assert.True(status == HttpStatusCode.BadRequest, $"{url}: {(int)status} {body}");
            return (string)JToken.Parse(body)["Message"];
        }

        private static async Task<(HttpStatusCode, string)> LoadAsync(this DeskHost host, string clientId, string url, object loadParams)
        {
            var response = await DispatchFactory.LoadAsync(host.CreateClient(), clientId, url, loadParams);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The link of a sample payment by its number (links are serial and differ between databases).
        /// </summary>
        public static async Task<string> PaymentLinkAsync(string docNum)
        {
            return Convert.ToString(await TestDatabase.ScalarAsync("SELECT link FROM dbo.doc_payment WHERE doc_num = $1", docNum));
        }

        /// <summary>
        /// The link of a sample region by its code.
        /// </summary>
        public static async Task<string> RegionLinkAsync(string code)
        {
            return Convert.ToString(await TestDatabase.ScalarAsync("SELECT link FROM dbo.dict_region WHERE code = $1", code));
        }
    }
}
