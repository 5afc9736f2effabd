/*
 * Checks /Summator/Build over the sample payments. Each test first opens a session and caches
 * DOC_PAYMENT through /BPMSDict/Init, optionally with rows checked on the client. It then asks for
 * sums by group and reads rows of Data.summary by row_type and region_name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /Summator/Build: sums per group over a cached list (the sample payments).
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class SummatorTests
    {
        private readonly DeskHost m_host;

        public SummatorTests(DeskHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// checkedOnClient is a comma-separated list of document numbers, escaped into the query
        /// string, and null sends it empty. Build reads the cache whose id comes back in this
        /// answer.
        /// </summary>
        private async Task<(string ClientId, string Cache)> CachePaymentsAsync(string checkedOnClient = null)
        {
            var clientId = await m_host.OpenSessionAsync();
            var init = await m_host.GetJsonAsync(clientId, "/BPMSDict/Init?ObjectCode=DOC_PAYMENT&checkedOnClient=" + Uri.EscapeDataString(checkedOnClient ?? ""));
            return (clientId, (string)init["idCache"]);
        }

        private static decimal Sum(JToken summary, string type, string region)
        {
            // Single fails the test if no row or more than one row matches the row type and
            // region. The total row has no region, so callers pass null for it.
            return (decimal)summary["Data"]["summary"].Single(row => (string)row["row_type"] == type && (string)row["region_name"] == region)["amount"];
        }

        [Fact]
        public async Task SumsEveryRowPerGroupWithAGrandTotal()
        {
            var (clientId, cache) = await CachePaymentsAsync();

            var summary = await m_host.GetJsonAsync(clientId, $"/Summator/Build?cache.Id={cache}&groupFields=region_name&sumFields=amount");

            Assert.Equal(425.75m, Sum(summary, "group", "Северный район"));
            Assert.Equal(349.50m, Sum(summary, "group", "Южный район"));
            Assert.Equal(1000m, Sum(summary, "group", "Западный район"));
            // The grand total is the sum of the three groups: 425.75 + 349.50 + 1000 = 1775.25.
            Assert.Equal(1775.25m, Sum(summary, "total", null));
        }

        [Fact]
        public async Task CheckedRowsOnlyAndSubtotalsPerFirstField()
        {
            var (clientId, cache) = await CachePaymentsAsync("П-1,П-2,П-3");

            var summary = await m_host.LoadJsonAsync(clientId, "/Summator/Build", new
            {
                cache = new { Id = cache },
                subTotalFields = new[] { "region_name" },
                groupFields = new[] { "state" },
                sumFields = new[] { "amount" },
                clCode = "link"
            });

            var rows = summary["Data"]["summary"];
            // With three checked rows, the order shows one state group per region, each followed
            // by its region subtotal, then the total. The subtotals 350.50 + 300 cover the three
            // rows counted in the last row.
            Assert.Equal(new[] { "group", "subtotal", "group", "subtotal", "total" }, rows.Select(row => (string)row["row_type"]));
            Assert.Equal(350.50m, Sum(summary, "subtotal", "Северный район"));
            Assert.Equal(300m, Sum(summary, "subtotal", "Южный район"));
            Assert.Equal(3, (int)rows.Last()["rows_count"]);
        }

        [Fact]
        public async Task TextFieldCannotBeSummed()
        {
            var (clientId, cache) = await CachePaymentsAsync();

            var message = await m_host.LoadErrorAsync(clientId, "/Summator/Build", new
            {
                cache = new { Id = cache },
                subTotalFields = new string[0],
                groupFields = new[] { "region_name" },
                sumFields = new[] { "state" }
            });

            Assert.Equal("Поле state не числовое: его нельзя суммировать.", message);
        }
    }
}
