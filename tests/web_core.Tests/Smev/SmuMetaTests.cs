/*
 * Queries SMUMetaController on the shared SmevHost for one sample document's status history and
 * for a status summary query. Both tests find that document, З-3 of MSUEGRNREQ, by object code and
 * number and post its link as a form field.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Smev
{
    /// <summary>
    /// Status history and metadata queries of SMU documents (SMUMetaController) on the sample data of db/90-smev.sql.
    /// </summary>
    [Collection(SmevCollection.NAME)]
    public class SmuMetaTests
    {
        private readonly SmevHost m_host;

        public SmuMetaTests(SmevHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task StatusHistoryOfADocumentComesInOrder()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = (await TestDatabase.ScalarAsync("SELECT link::text FROM dbo.smu_document WHERE obj_code = 'MSUEGRNREQ' AND num = 'З-3'")).ToString();

            // The object code is sent in lower case, and the history rows must list the statuses
            // in the order asserted below.
            var history = await m_host.PostJsonAsync(clientId, "/SMUMeta/Document_StatusHistory", ("code", "msuegrnreq"), ("links", link));

            Assert.Equal(new[] { "NEW", "SENT", "DONE" }, history["Data"]["Table"].Select(row => (string)row["status_code"]));
        }

        [Fact]
        public async Task QueryKeepsItsLinksOnlyWhenTheyAreAsked()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = (await TestDatabase.ScalarAsync("SELECT link::text FROM dbo.smu_document WHERE obj_code = 'MSUEGRNREQ' AND num = 'З-3'")).ToString();
            var query = new[] { ("ObjectCode", "MSUEGRNREQ"), ("QueryCode", "STATUS_SUMMARY"), ("Links", link) };

            // The same fields with hasLinks=true narrow the query to the given link, giving one
            // summary row. Without it the counts are not narrowed and add up to 3.
            var narrowed = await m_host.PostJsonAsync(clientId, "/SMUMeta/ExecuteQuery", query.Append(("hasLinks", "true")).ToArray());
            var all = await m_host.PostJsonAsync(clientId, "/SMUMeta/ExecuteQuery", query);

            Assert.Equal(new[] { "Исполнен:1" }, narrowed["Data"]["Table"].Select(row => $"{row["status"]}:{row["doc_count"]}"));
            Assert.Equal(3L, all["Data"]["Table"].Sum(row => (long)row["doc_count"]));
        }
    }
}
