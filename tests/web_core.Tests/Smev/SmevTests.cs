/*
 * Exercises SMEVController's send and show actions on sample documents in the test database, with
 * SMEV 3 traffic going to the StandInServer process that SmevHost configures. Each test opens its
 * own session, finds a document's link by object code and number, and posts form fields. It uses
 * PostJsonAsync, which fails on any status other than 200, or PostAsync when another status is
 * expected. The send and show results come back as HTML fragments inside JSON fields and are
 * checked by the text they contain.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Smev
{
    /// <summary>
    /// SMEV 3 send and show (SMEVController) on the sample documents of db/90-smev.sql, through the stand-in interchange.
    /// </summary>
    [Collection(SmevCollection.NAME)]
    public class SmevTests
    {
        private readonly SmevHost m_host;

        public SmevTests(SmevHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// The link is read as text because the actions take links as form strings.
        /// </summary>
        private static async Task<string> LinkAsync(string objCode, string num)
        {
            return (await TestDatabase.ScalarAsync("SELECT link::text FROM dbo.smu_document WHERE obj_code = $1 AND num = $2", objCode, num)).ToString();
        }

        [Fact]
        public async Task RequestIsSentAndItsResponseShown()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await LinkAsync("MSUEGRNREQ", "З-2");

            // Show is called after send so that it reads the exchange the send just made. The last
            // assertion checks the newest request row for this link in dbo.smev3_message.
            var sent = await m_host.PostJsonAsync(clientId, "/SMEV/Smev3SendRequest", ("objCode", "MSUEGRNREQ"), ("links", link));
            var shown = await m_host.PostJsonAsync(clientId, "/SMEV/Smev3ShowResponse", ("objCode", "MSUEGRNREQ"), ("links", link));

            Assert.Contains("К отправке", (string)sent["HtmlBody"]);
            Assert.Equal("</BODY></HTML>", (string)sent["HtmlFooter"]);
            var protocol = (string)shown["HtmlBody"];
            Assert.Contains("EgrnExtractRequest", protocol);
            Assert.Contains("Сведения предоставлены", protocol);
            Assert.Equal("Ответ получен", await TestDatabase.ScalarAsync(
                "SELECT response_status FROM dbo.smev3_message WHERE link = $1 AND kind = 'request' ORDER BY created DESC LIMIT 1", link));
        }

        [Fact]
        public async Task ObjectWithoutRequestServiceIsRefusedInTheProtocol()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await LinkAsync("MSUINFOANS", "О-1");

            // The request action is called for an MSUINFOANS document, and the refusal must appear
            // in red in the protocol body rather than as an HTTP error.
            var sent = await m_host.PostJsonAsync(clientId, "/SMEV/Smev3SendRequest", ("objCode", "MSUINFOANS"), ("links", link));

            Assert.Contains("<font color=#F00000>", (string)sent["HtmlBody"]);
            Assert.Contains("нет службы СМЭВ 3 для запросов", (string)sent["HtmlBody"]);
        }

        [Fact]
        public async Task ResponseGoesOnlyToDocumentsWithAReceivedRequest()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await LinkAsync("MSUINFOANS", "О-1");

            // The repeated links field sends two links: a real document and 999999, for which the
            // protocol must report that no request was received.
            var sent = await m_host.PostJsonAsync(clientId, "/SMEV/Smev3SendResponse", ("objCode", "MSUINFOANS"), ("links", link), ("links", "999999"));

            var protocol = (string)sent["HtmlBody"];
            Assert.Contains("К отправке", protocol);
            Assert.Contains("Нет полученного запроса, на который отвечает документ.", protocol);
            // Protocol rows must follow the order in which the links were posted, so the real
            // link's cell comes before the cell for 999999.
            Assert.True(protocol.IndexOf(link + "</TD>") < protocol.IndexOf("999999</TD>"));
        }

        [Fact]
        public async Task DocumentWithoutRequestsShowsNothing()
        {
            var clientId = await m_host.OpenSessionAsync();

            // An unknown mode string and a link with no requests must give a 204 with no body,
            // which is why PostAsync is used instead of PostJsonAsync.
            var response = await m_host.PostAsync(clientId, "/SMEV/Smev3ShowResponse", ("objCode", "MSUEGRNREQ"), ("links", "999999"), ("showResponseModeString", "unknown"));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
    }
}
