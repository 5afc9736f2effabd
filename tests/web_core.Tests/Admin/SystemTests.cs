/*
 * Checks what an anonymous login screen learns from /System/GetInfo, the ESIA code exchange in
 * EsiaService, and the per-client value cache, all against the shared host. The ESIA tests call
 * the service straight from the host's container. The sign-in URL it builds already carries the
 * code and state that a callback would bring, so the test reads both from its query. A signed-in
 * ESIA user is then shown to GetInfo through a cookie built with the host's own cookie options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using web_core.Models;
using web_core.Services;
using Xunit;

namespace web_core.Tests.Admin
{
    /// <summary>
    /// The login screen's system info (/System/GetInfo) with sign-in through ESIA (EsiaService over
    /// the authorization-service stand-in), and the client value cache (/System/SaveInCache).
    /// </summary>
    public class SystemTests : IClassFixture<AdminFactory>
    {
        private readonly AdminFactory m_factory;

        public SystemTests(AdminFactory factory)
        {
            m_factory = factory;
        }

        [Fact]
        public async Task TheLoginScreensInfoComesBack()
        {
            var info = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(null, "/System/GetInfo"));

            Assert.False(string.IsNullOrEmpty((string)info["Version"]));
            Assert.True((bool)info["IsRequiredPassword"]);
            // The test host keeps sessions in memory, which GetInfo reports as the storage name
            // followed by its kind in brackets.
            Assert.Equal("nosql (InMemory)", (string)info["SessionStorage"]);
            Assert.Equal((int)PreviewPrimaryImage.True, (int)info["PreviewPrimaryImage"]);
            Assert.False((bool)info["IsAuthenticated"]);
            Assert.False((bool)info["IsEsiaAuthenticated"]);
        }

        [Fact]
        public async Task AnEsiaAccountIsSeenThroughTheStandIn()
        {
            var esia = m_factory.Services.GetRequiredService<EsiaService>();
            var authInfo = esia.GetEsiaAuthInfo("127.0.0.1", "web_core", "http://127.0.0.1/esia-callback");
            var callback = QueryHelpers.ParseQuery(new Uri(authInfo.Url).Query);
            var account = await esia.GetAccountDescriptionAsync(callback["code"], callback["state"], DataSourceTypes.PostgreSQL, null, null, "127.0.0.1", CancellationToken.None);
            // Exchanging the same code and state a second time gives null.
            var replay = await esia.GetAccountDescriptionAsync(callback["code"], callback["state"], DataSourceTypes.PostgreSQL, null, null, "127.0.0.1", CancellationToken.None);
            // The state went with its callback: another login's code does not bring it back.
            var second = QueryHelpers.ParseQuery(new Uri(esia.GetEsiaAuthInfo("127.0.0.1", "web_core", "http://127.0.0.1/esia-callback").Url).Query);
            // This pairs the first login's state with a new login's code. The null result shows
            // that the first exchange used up the state.
            var stateReplay = await esia.GetAccountDescriptionAsync(second["code"], callback["state"], DataSourceTypes.PostgreSQL, null, null, "127.0.0.1", CancellationToken.None);

            var request = new HttpRequestMessage(HttpMethod.Post, "/System/GetInfo");
            // The cookie is added by hand, so the shared client keeps no sign-in.
            request.Headers.Add("Cookie", SignInCookie(esia.GetClaims(account)));
            var info = await AdminFactory.ReadJsonAsync(await m_factory.Client.SendAsync(request));

            Assert.Equal(callback["state"], authInfo.State);
            Assert.Equal("esia_user", account.Login);
            Assert.Null(replay);
            Assert.Null(stateReplay);
            Assert.True((bool)info["IsEsiaAuthenticated"]);
            // The ESIA sign-in alone sets IsEsiaAuthenticated; IsAuthenticated stays false without
            // a program session.
            Assert.False((bool)info["IsAuthenticated"]);
        }

        [Fact]
        public async Task AnUnknownEsiaStateIsNotAccepted()
        {
            var esia = m_factory.Services.GetRequiredService<EsiaService>();
            var authInfo = esia.GetEsiaAuthInfo("127.0.0.1", "web_core", "http://127.0.0.1/esia-callback");
            var callback = QueryHelpers.ParseQuery(new Uri(authInfo.Url).Query);

            // The code is genuine but the state was never issued, so no account comes back.
            var account = await esia.GetAccountDescriptionAsync(callback["code"], "unknown-state", DataSourceTypes.PostgreSQL, null, null, "127.0.0.1", CancellationToken.None);

            Assert.Null(account);
        }

        [Fact]
        public async Task ValuesAreCachedForASignedInClientOnly()
        {
            var clientId = await m_factory.OpenSessionAsync();

            // str holds values joined by "_sep_". "a_sep__sep_b" splits into "a", "" and "b", and
            // the empty middle value is kept. refs names the key the values are stored under.
            var saved = await m_factory.PostFormAsync(clientId, "/System/SaveInCache", ("str", "a_sep__sep_b"), ("refs", "keys"));
            // A client id without a signed-in session is refused with 204, and nothing is stored
            // for it.
            var refused = await m_factory.PostFormAsync(Guid.NewGuid().ToString("N"), "/System/SaveInCache", ("str", "c"), ("refs", "keys"));

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // The values are read straight from the host's session storage under the client id.
            Assert.Equal(new[] { "a", "", "b" }, await m_factory.Services.GetRequiredService<ISessionStorage>().GetAsync<string[]>(clientId, "keys"));
            Assert.Equal(HttpStatusCode.NoContent, refused.StatusCode);
        }

        /// <summary>
        /// The program's sign-in cookie for the claims, as the cookie scheme writes it.
        /// </summary>
        private string SignInCookie(IEnumerable<Claim> claims)
        {
            var options = m_factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("Cookies");
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies")), "Cookies");
            // The ticket is protected with the scheme's own TicketDataFormat, so the host can read
            // it back. When no cookie name is configured, the default name for the "Cookies"
            // scheme is used.
            return (options.Cookie.Name ?? ".AspNetCore.Cookies") + "=" + options.TicketDataFormat.Protect(ticket);
        }
    }
}
