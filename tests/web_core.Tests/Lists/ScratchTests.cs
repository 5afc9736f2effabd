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
            var vars = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var line in System.IO.File.ReadAllLines("/tmp/lists-scratch.txt"))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(' ', 3);
                var path = parts[1];
                foreach (var pair in vars) path = path.Replace("{" + pair.Key + "}", pair.Value);
                var body0 = parts.Length > 2 ? parts[2] : null;
                if (body0 != null) foreach (var pair in vars) body0 = body0.Replace("{" + pair.Key + "}", pair.Value);
                var response = await m_host.SendAsync(clientId, parts[0] == "POST" ? HttpMethod.Post : HttpMethod.Get, path,
                    body0 == null ? null : new StringContent(body0, System.Text.Encoding.UTF8, "application/json"));
                var body = await response.Content.ReadAsStringAsync();
                var m = System.Text.RegularExpressions.Regex.Match(body, "\"idCache\":\"([0-9a-f]+)\"");
                if (m.Success) vars["cache"] = m.Groups[1].Value;
                m_output.WriteLine($"== {path} -> {(int)response.StatusCode}\n{(body.Length > 1500 ? body.Substring(0, 1500) : body)}");
            }
        }
    }
}
