using System;
using System.Net.Http;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Xunit;
using Xunit.Abstractions;

namespace web_core.Tests.Lists
{
    [Collection(ListsCollection.NAME)]
    public class ScratchTests
    {
        private readonly DeskHost m_host;
        private readonly ITestOutputHelper m_output;

        public ScratchTests(DeskHost host, ITestOutputHelper output)
        {
            m_host = host;
            m_output = output;
        }

        [Fact]
        public async Task Explore()
        {
            var clientId = await m_host.OpenSessionAsync();
            foreach (var path in Environment.GetEnvironmentVariable("PATHS").Split('|'))
            {
                var response = await m_host.SendAsync(clientId, HttpMethod.Get, path);
                var body = await response.Content.ReadAsStringAsync();
                m_output.WriteLine($"== {path} -> {(int)response.StatusCode}\n{(body.Length > 1500 ? body.Substring(0, 1500) : body)}");
            }
        }
    }
}
