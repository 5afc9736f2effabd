using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using web_core.Tests.Data;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// The program's own host, signed-in sessions for user web_core on the test database, and plain requests with the
    /// session's clientId header.
    /// </summary>
    public class DeskHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Opens and saves an authorized session as sign-in does; the user id is the database user's id (dbo.user_id).
        /// </summary>
        public async Task<string> OpenSessionAsync(Action<UserSession> configure = null)
        {
            var clientId = Guid.NewGuid().ToString("N");
            var settings = TestDatabase.CreateConnectionSettings();
            var session = new UserSession(Services.GetRequiredService<IUserSessionStorage>());
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null, null, false, null);
            session.Authorized = true;
            session.Id = Convert.ToInt32(await TestDatabase.ScalarAsync("SELECT dbo.user_id(current_user)"));
            configure?.Invoke(session);
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// Sends a request with the session's clientId header.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(string clientId, HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            request.Headers.Add("clientId", clientId);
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
}
