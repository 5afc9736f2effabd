using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// The program's own host, signed-in sessions for user web_core and calls through POST /Core/Load.
    /// </summary>
    public class SignHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Opens and saves an authorized session as sign-in does.
        /// </summary>
        public async Task<string> OpenSessionAsync()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var settings = TestDatabase.CreateConnectionSettings();
            var session = new UserSession(Services.GetRequiredService<IUserSessionStorage>());
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null, null, false, null);
            session.Authorized = true;
            session.Id = Convert.ToInt32(await TestDatabase.ScalarAsync("SELECT dbo.user_id(current_user::text)"));
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// POST /Core/Load of the url with its parameters; the answer must be 200 and is given as JSON.
        /// </summary>
        public async Task<JToken> LoadAsync(string clientId, string url, object loadParams)
        {
            var response = await PostLoadAsync(clientId, url, loadParams);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, text);
            return JToken.Parse(text);
        }

        public Task<HttpResponseMessage> PostLoadAsync(string clientId, string url, object loadParams)
        {
            var body = new { url, loadParams = JsonConvert.SerializeObject(loadParams) };
            var request = new HttpRequestMessage(HttpMethod.Post, "/Core/Load")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("clientId", clientId);
            return CreateClient().SendAsync(request);
        }

        /// <summary>
        /// The link of a sample document of db/80-sign.sql.
        /// </summary>
        public static async Task<int> DocumentLinkAsync(string objCode, string docNum)
        {
            return Convert.ToInt32(await TestDatabase.ScalarAsync("SELECT link FROM dbo.sign_document WHERE obj_code = $1 AND doc_num = $2", objCode, docNum));
        }
    }
}
