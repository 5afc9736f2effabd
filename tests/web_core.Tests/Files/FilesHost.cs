using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Files
{
    [CollectionDefinition(FilesHost.COLLECTION)]
    public class FilesCollection : ICollectionFixture<FilesHost>
    {
    }

    /// <summary>
    /// The program's own host, and a signed-in session of the test database's user with a client that
    /// sends its clientId header.
    /// </summary>
    public class FilesHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The test classes of this area share one host: the adapter factory of UserSession is static.
        /// </summary>
        public const string COLLECTION = "Files";

        public async Task<(HttpClient Client, UserSession User)> SignInAsync()
        {
            var client = CreateClient();
            var storage = Services.GetRequiredService<IUserSessionStorage>();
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
