using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace web_core.Tests.SignIn
{
    /// <summary>
    /// The provider stand-in and the program, started once for the tests of /OpenIdConnect/*.
    /// </summary>
    public sealed class SignInHostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Host stays null until InitializeAsync succeeds, which is why DisposeAsync checks it.
        /// </summary>
        internal SignInHost Host { get; private set; }

        public async Task InitializeAsync()
        {
            Host = await SignInHost.StartAsync();
        }

        public async Task DisposeAsync()
        {
            if (Host != null)
            {
                await Host.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Sign-in through the provider stand-in, TokenAuth, token status and refresh, sign-out, in the
    /// running program.
    /// </summary>
    [Collection(SignInCollection.NAME)]
    public class OpenIdConnectTests : IClassFixture<SignInHostFixture>
    {
        private readonly SignInHost m_host;

        public OpenIdConnectTests(SignInHostFixture fixture)
        {
            m_host = fixture.Host;
        }

        private static string NewClientId()
        {
            // Each test uses its own clientId, so a session opened in one test is never found by
            // another sharing the host.
            return Guid.NewGuid().ToString("N");
        }

        private static async Task<int> GetTokenStatusAsync(HttpClient browser, string clientId)
        {
            var body = await browser.GetStringAsync("OpenIdConnect/CheckToken?clientId=" + clientId);
            // In these tests Status is 1 while the clientId has no session and 2 once TokenAuth
            // has opened one.
            return (int)JObject.Parse(body)["Status"];
        }

        [Fact]
        public async Task SignInGoesThroughTheProviderAndBack()
        {
            using (var browser = m_host.CreateBrowser())
            {
                var last = await m_host.SignInAsync(browser);

                // The last request went to the program's /signin-oidc, so the round trip through
                // the provider came back.
                Assert.Equal("/signin-oidc", last.RequestMessage.RequestUri.AbsolutePath);
                Assert.Equal("false", await browser.GetStringAsync("OpenIdConnect/TokenExpired"));
            }
        }

        [Fact]
        public async Task TokenAuthOpensTheSessionThatTheLandingPageFinds()
        {
            using (var browser = m_host.CreateBrowser())
            {
                await m_host.SignInAsync(browser);
                var clientId = NewClientId();

                var tokenAuth = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);
                var landing = await browser.GetAsync("?clientId=" + clientId);

                Assert.Equal(HttpStatusCode.OK, tokenAuth.StatusCode);
                // TokenAuth answers with a JSON date, which TokenAuthTests reads as the access
                // token's expiry.
                Assert.IsType<DateTime>(JsonConvert.DeserializeObject(await tokenAuth.Content.ReadAsStringAsync()));
                Assert.Equal(HttpStatusCode.OK, landing.StatusCode);
                Assert.Contains("Личный кабинет", await landing.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task CheckTokenSeesTheSessionOnlyAfterTokenAuth()
        {
            using (var browser = m_host.CreateBrowser())
            {
                await m_host.SignInAsync(browser);
                var clientId = NewClientId();

                // This is checked before TokenAuth on the same clientId: signing in alone opens no
                // session for it.
                var before = await GetTokenStatusAsync(browser, clientId);
                (await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId)).EnsureSuccessStatusCode();
                var after = await GetTokenStatusAsync(browser, clientId);

                Assert.Equal(1, before);
                Assert.Equal(2, after);
            }
        }

        [Fact]
        public async Task RefreshTokensNeedsTheSession()
        {
            using (var browser = m_host.CreateBrowser())
            {
                await m_host.SignInAsync(browser);
                var clientId = NewClientId();

                // Without a session RefreshTokens answers 204, not an error.
                var withoutSession = await browser.GetAsync("OpenIdConnect/RefreshTokens?clientId=" + clientId);
                (await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId)).EnsureSuccessStatusCode();
                var withSession = await browser.GetAsync("OpenIdConnect/RefreshTokens?clientId=" + clientId);
                // TokenAuth still succeeds after the refresh, so refreshing keeps the session
                // usable.
                var tokenAuthAfterRefresh = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);

                Assert.Equal(HttpStatusCode.NoContent, withoutSession.StatusCode);
                Assert.Equal(HttpStatusCode.OK, withSession.StatusCode);
                Assert.NotNull(JObject.Parse(await withSession.Content.ReadAsStringAsync())["ExpirationTime"]);
                Assert.Equal(HttpStatusCode.OK, tokenAuthAfterRefresh.StatusCode);
            }
        }

        [Fact]
        public async Task SignOutSignsTheBrowserOut()
        {
            using (var browser = m_host.CreateBrowser())
            {
                await m_host.SignInAsync(browser);
                var clientId = NewClientId();
                (await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId)).EnsureSuccessStatusCode();

                // Sign-out redirects to the provider's endsession. The landing page afterwards
                // redirects to authorize, so the browser is no longer signed in.
                var signOut = await browser.GetAsync("OpenIdConnect/SignOut?clientId=" + clientId);
                var landing = await browser.GetAsync("?clientId=" + clientId);

                Assert.Equal(HttpStatusCode.Redirect, signOut.StatusCode);
                Assert.StartsWith(new Uri(m_host.ProviderUri, "connect/endsession").ToString(), signOut.Headers.Location.ToString());
                Assert.Equal(HttpStatusCode.Redirect, landing.StatusCode);
                Assert.StartsWith(new Uri(m_host.ProviderUri, "connect/authorize").ToString(), landing.Headers.Location.ToString());
            }
        }

        [Fact]
        public async Task ErrorSendsTheBrowserToTheRoot()
        {
            using (var browser = m_host.CreateBrowser())
            {
                // This needs no sign-in, and the error value is not echoed; the browser simply
                // goes to the root.
                var response = await browser.GetAsync("OpenIdConnect/Error?error=access_denied");

                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/", response.Headers.Location.ToString());
            }
        }

        [Fact]
        public async Task TokenAuthRefusesABrowserThatIsNotSignedIn()
        {
            using (var browser = m_host.CreateBrowser())
            {
                var clientId = NewClientId();

                var tokenAuth = await browser.GetAsync("OpenIdConnect/TokenAuth?clientId=" + clientId);

                // A browser that is not signed in gets 500, and no session is opened, so the
                // status stays 1.
                Assert.Equal(HttpStatusCode.InternalServerError, tokenAuth.StatusCode);
                Assert.Equal(1, await GetTokenStatusAsync(browser, clientId));
            }
        }
    }
}
