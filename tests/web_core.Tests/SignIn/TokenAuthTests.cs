/*
 * Exercises the OpenIdConnect TokenAuth endpoint after a sign-in through SignInHost, which each
 * test starts with its own provider claims and, in one case, overriding settings. The shared
 * helper signs a browser in, calls TokenAuth under a fresh clientId, then asks CheckToken about
 * the same clientId and returns the TokenAuth response with CheckToken's numeric Status. Accepted
 * claims are expected to give a 200 with status 2, and refused ones a 500 with status 1. The
 * expiry test instead calls TokenAuth twice on one browser and compares the expiry instants it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.SignIn
{
    /// <summary>
    /// TokenAuth's rules on the access token: its database claims and its expiry. Each test starts
    /// the provider stand-in with the claims it needs.
    /// </summary>
    [Collection(SignInCollection.NAME)]
    public class TokenAuthTests
    {
        /// <summary>
        /// Returns TokenAuth's raw response and CheckToken's Status as an int. The browser is
        /// disposed on return, and callers here read only the response's StatusCode.
        /// </summary>
        private static async Task<(HttpResponseMessage TokenAuth, int Status)> SignInAndTokenAuthAsync(SignInHost host)
        {
            using (var browser = host.CreateBrowser())
            {
                await host.SignInAsync(browser);
                // A new clientId per call keeps this TokenAuth result apart from others on the
                // same host, and CheckToken must get the same value to inspect the token this call
                // produced.
                var clientId = Guid.NewGuid().ToString("N");
                var tokenAuth = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);
                // Parse throws if CheckToken's body is not a JSON object, and the cast throws if
                // Status is missing or not numeric, so either case fails the test.
                var status = (int)JObject.Parse(await browser.GetStringAsync("OpenIdConnect/CheckToken?clientId=" + clientId))["Status"];
                return (tokenAuth, status);
            }
        }

        [Fact]
        public async Task DatabaseClaimsWinOverTheSettings()
        {
            var connection = TestDatabase.CreateConnectionSettings();
            // The claims name the real test database while the settings name a database that does
            // not exist, so a success shows that the claims were used.
            await using (var host = await SignInHost.StartAsync(
                new Dictionary<string, string> { ["Server"] = connection.Server, ["Database"] = connection.DataBase, ["DataSourceType"] = "postgresql" },
                new Dictionary<string, string> { ["SystemSettings:DataBase"] = "no_such_database" }))
            {
                var (tokenAuth, status) = await SignInAndTokenAuthAsync(host);

                Assert.Equal(HttpStatusCode.OK, tokenAuth.StatusCode);
                Assert.Equal(2, status);
            }
        }

        [Fact]
        public async Task UnknownDataSourceTypeClaimIsRefused()
        {
            // A DataSourceType claim that is not recognised must make TokenAuth answer 500 and
            // leave CheckToken reporting status 1.
            await using (var host = await SignInHost.StartAsync(new Dictionary<string, string> { ["DataSourceType"] = "NoSuchServer" }))
            {
                var (tokenAuth, status) = await SignInAndTokenAuthAsync(host);

                Assert.Equal(HttpStatusCode.InternalServerError, tokenAuth.StatusCode);
                Assert.Equal(1, status);
            }
        }

        [Fact]
        public async Task ServerClaimWithoutDataSourceTypeIsRefused()
        {
            // Only a Server claim is given, with no DataSourceType, and this must be refused with
            // the same 500 and status 1.
            await using (var host = await SignInHost.StartAsync(new Dictionary<string, string> { ["Server"] = TestDatabase.CreateConnectionSettings().Server }))
            {
                var (tokenAuth, status) = await SignInAndTokenAuthAsync(host);

                Assert.Equal(HttpStatusCode.InternalServerError, tokenAuth.StatusCode);
                Assert.Equal(1, status);
            }
        }

        [Fact]
        public async Task TokenAuthRefreshesAnExpiredTokenAndAnswersWithTheNewOne()
        {
            // A 10-second access token lifetime keeps the wait for expiry short.
            await using (var host = await SignInHost.StartAsync(new Dictionary<string, string> { ["AccessTokenLifetimeSeconds"] = "10" }))
            using (var browser = host.CreateBrowser())
            {
                await host.SignInAsync(browser);
                var clientId = Guid.NewGuid().ToString("N");
                var first = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);
                first.EnsureSuccessStatusCode();
                // Json.NET reads TokenAuth's body as a DateTime, which is the token's expiry. The
                // wait below treats it as UTC.
                var firstValidTo = (DateTime)JsonConvert.DeserializeObject(await first.Content.ReadAsStringAsync());

                // TokenAuth again once the access token has expired: it refreshes the tokens through
                // the session the first call opened.
                var wait = firstValidTo - DateTime.UtcNow + TimeSpan.FromSeconds(1.5);
                // For example, if firstValidTo is 9.2 s ahead, the wait is 10.7 s, and the extra
                // 1.5 s puts the second call safely past expiry. A negative wait means the token
                // has already expired, and skipping the delay avoids passing Task.Delay a negative
                // span.
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait);
                }
                var second = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);

                Assert.Equal(HttpStatusCode.OK, second.StatusCode);
                // The new expiry must be later than the first, which shows that a new token was
                // issued rather than the old one returned.
                Assert.True((DateTime)JsonConvert.DeserializeObject(await second.Content.ReadAsStringAsync()) > firstValidTo);
            }
        }
    }
}
