using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace web_core.Tests
{
    /// <summary>
    /// Starts the program's own host (web_core.Program with SvodWebAppBuilder) in process.
    /// </summary>
    public class StartTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> m_factory;

        public StartTests(WebApplicationFactory<Program> factory)
        {
            m_factory = factory;
        }

        [Fact]
        public async Task HostStartsAndServesRequests()
        {
            var client = m_factory.CreateClient();

            var response = await client.GetAsync("/metrics");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
    }
}
