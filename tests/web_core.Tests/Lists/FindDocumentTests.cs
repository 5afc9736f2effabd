/*
 * Tests /FindDocument through the shared DeskHost. GetData finds DOC_PAYMENT documents by
 * conditions on list fields, and FilterText renders the same conditions as text. The tests cover
 * conditions joined by the default and by "or", and the error messages for missing conditions or
 * an unknown field.
 */
using System.Linq;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /FindDocument: documents of an object found by conditions on its list's fields, and the conditions as text.
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class FindDocumentTests
    {
        /// <summary>
        /// No Union is given, so the conditions are joined with "and", shown by the "и" that starts
        /// the second text line. The date is written as dd.MM.yyyy.
        /// </summary>
        private static readonly object Identifier = new
        {
            ObjectCode = "DOC_PAYMENT",
            Conditions = new[]
            {
                new { Column = "amount", Operation = ">", Value = "100" },
                new { Column = "doc_date", Operation = "<", Value = "01.03.2024" }
            }
        };

        private readonly DeskHost m_host;

        public FindDocumentTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task FindsTheDocumentsThatMeetEveryConditionAndSaysThem()
        {
            var clientId = await m_host.OpenSessionAsync();

            var found = await m_host.LoadJsonAsync(clientId, "/FindDocument/GetData", new { identifier = Identifier });
            var text = await m_host.LoadJsonAsync(clientId, "/FindDocument/FilterText", new { identifier = Identifier });

            Assert.Equal(new[] { "П-2", "П-3" }, found["Data"]["Table"].Select(row => (string)row["doc_num"]));
            // FilterText gives one line per condition, using the field captions rather than the
            // column names.
            Assert.Equal(new[] { "«Сумма» больше 100", "и «Дата» меньше 01.03.2024" }, text.Select(line => (string)line));
        }

        [Fact]
        public async Task EitherConditionWithUnionOr()
        {
            var clientId = await m_host.OpenSessionAsync();

            var found = await m_host.LoadJsonAsync(clientId, "/FindDocument/GetData", new
            {
                identifier = new
                {
                    ObjectCode = "DOC_PAYMENT",
                    Union = "or",
                    Conditions = new[] { new { Column = "doc_num", Operation = "=", Value = "П-6" }, new { Column = "region_name", Operation = "like", Value = "запад" } }
                }
            });

            // The order of the rows is not checked, so they are sorted before comparing.
            Assert.Equal(new[] { "П-5", "П-6" }, found["Data"]["Table"].Select(row => (string)row["doc_num"]).OrderBy(n => n));
        }

        [Fact]
        public async Task NoConditionsAndUnknownFieldAnswerWithTheAdaptersMessages()
        {
            var clientId = await m_host.OpenSessionAsync();

            // An identifier without Conditions is refused. A condition on a column missing from
            // the list is refused with a message that names the column and the list.
            var none = await m_host.LoadErrorAsync(clientId, "/FindDocument/GetData", new { identifier = new { ObjectCode = "DOC_PAYMENT" } });
            var unknown = await m_host.LoadErrorAsync(clientId, "/FindDocument/GetData", new
            {
                identifier = new { ObjectCode = "DOC_PAYMENT", Conditions = new[] { new { Column = "nope", Operation = "=", Value = "1" } } }
            });

            Assert.Equal("Не заданы условия поиска документа.", none);
            Assert.Equal("Поле nope не найдено в списке DOC_PAYMENT.", unknown);
        }
    }
}
