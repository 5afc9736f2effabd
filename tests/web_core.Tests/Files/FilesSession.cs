using System;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using web_core.Tests.Data;

namespace web_core.Tests.Files
{
    /// <summary>
    /// A signed-in session of the test database's user in the program's own session storage, and a
    /// client that sends its clientId header.
    /// </summary>
    internal static class FilesSession
    {
        public static async Task<(HttpClient Client, UserSession User)> SignInAsync(WebApplicationFactory<Program> factory)
        {
            var client = factory.CreateClient();
            var storage = factory.Services.GetRequiredService<IUserSessionStorage>();
            var connection = TestDatabase.CreateConnectionSettings();
            var clientId = Guid.NewGuid().ToString("N");

            var user = new UserSession(storage);
            await user.InitConnectionSetting(null, clientId, connection.UserName, connection.Password, DataSourceTypes.PostgreSQL,
                connection.Server, connection.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null);
            user.Authorized = true;
            await user.Save();

            client.DefaultRequestHeaders.Add("clientId", clientId);
            return (client, user);
        }
    }
}
