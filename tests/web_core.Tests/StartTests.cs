/*
 * Starts the program in process through a WebApplicationFactory shared by the class and checks
 * that its public endpoints answer. The page tests request each URL and look for the page's title
 * text in the HTML. The password pages requested with no code, or an empty one, must redirect to
 * the site root. A CSP violation report posted as JSON must be accepted with a 200.
 */
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace web_core.Tests
{
    /// <summary>
    /// Starts the program's own host (web_core.Program with SvodWebAppBuilder) in process and
    /// requests its pages.
    /// </summary>
    public class StartTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> m_factory;

        public StartTests(WebApplicationFactory<Program> factory)
        {
            m_factory = factory;
        }

        [Theory]
        [InlineData("/Home/Index", "Главная")]
        [InlineData("/AccountLogin", "Вход")]
        [InlineData("/create-password?code=abc", "Создание пароля")]
        [InlineData("/renew-password?code=abc", "Смена пароля")]
        [InlineData("/restore-password?code=abc", "Восстановление пароля")]
        public async Task PageIsServedWithItsView(string url, string title)
        {
            var client = m_factory.CreateClient();

            var response = await client.GetAsync(url);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(title, await response.Content.ReadAsStringAsync());
        }

        [Theory]
        [InlineData("/create-password")]
        [InlineData("/renew-password")]
        [InlineData("/restore-password?code=")]
        public async Task PasswordPageWithoutCodeRedirectsToRoot(string url)
        {
            // Automatic redirects are off so the 302 and its Location header can be read directly.
            // An empty code value counts the same as a missing one.
            var client = m_factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

            var response = await client.GetAsync(url);

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task CspReportIsAccepted()
        {
            var client = m_factory.CreateClient();
            // A minimal report, with document-uri and blocked-uri inside a csp-report object, is
            // sent as UTF-8 JSON.
            var content = new System.Net.Http.StringContent("{\"csp-report\":{\"document-uri\":\"http://127.0.0.1/\",\"blocked-uri\":\"http://127.0.0.2/x.js\"}}", System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync("/cspreport", content);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
    }
}
