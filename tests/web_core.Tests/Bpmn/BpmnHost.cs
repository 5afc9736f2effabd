using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// The program's own host for the BPMN, BPMS and macro tests, signed-in sessions for user web_core on the test
    /// database and requests with the session's clientId header.
    /// </summary>
    public class BpmnHost : WebApplicationFactory<Program>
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
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// The stored session of the client.
        /// </summary>
        public Task<UserSession> GetSessionAsync(string clientId)
        {
            return UserSession.GetCurrentUserAsync(clientId, Services.GetRequiredService<IUserSessionStorage>());
        }

        /// <summary>
        /// Sends a request with the session's clientId header (none when null).
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(string clientId, HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            if (clientId != null)
            {
                request.Headers.Add("clientId", clientId);
            }

            return CreateClient().SendAsync(request);
        }

        /// <summary>
        /// POSTs form fields with the session's clientId header.
        /// </summary>
        public Task<HttpResponseMessage> PostFormAsync(string clientId, string path, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return SendAsync(clientId, HttpMethod.Post, path, new FormUrlEncodedContent(fields));
        }
    }

    /// <summary>
    /// The BPMN tests share one running program.
    /// </summary>
    [CollectionDefinition(NAME)]
    public class BpmnCollection : ICollectionFixture<BpmnHost>
    {
        public const string NAME = "bpmn";
    }
}
