/*
 * Drives the ROI dictionary actions of MSUROIDictionary and MSUROIDictionaryLegacy through
 * SmevHost.LoadAsync, with the ROI service address pointed at the StandInServer process. Each test
 * opens its own authorized session and chains actions in the order the server needs. DataLoad
 * fetches objects by cadastral number or by address, Valid, Init and Refresh read them back, and
 * LoadDictValues and ObjectsDictsSave attach dictionary values. All tests share one SmevHost and
 * its database with the rest of the Smev collection, so tests that touch shared rows or settings
 * reset those rows first or restore the setting afterwards.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Smev
{
    /// <summary>
    /// The Rosreestr Online dictionary (MSUROIDictionary, MSUROIDictionaryLegacy) with the stand-in site, through /Core/Load.
    /// </summary>
    [Collection(SmevCollection.NAME)]
    public class RoiDictionaryTests
    {
        /// <summary>
        /// This is the shared fixture of the Smev collection, injected by xUnit, so every test in
        /// the collection sees the same host, database and ROI setting.
        /// </summary>
        private readonly SmevHost m_host;

        public RoiDictionaryTests(SmevHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// Builds the identifier the ROI actions take for a search by cadastral numbers. The
        /// numbers pass through unchanged, so a malformed one reaches the server's own validation.
        /// </summary>
        private static object ByNumbers(params string[] numbers)
        {
            return new { ObjectCode = "ROI_INFO", SearchSettings = new { Numbers = numbers, SearchType = "ByNumbers" } };
        }

        /// <summary>
        /// If the answer is not 200, the test fails with the url, status and body in the message,
        /// so the failure shows what the server said.
        /// </summary>
        private async Task<JToken> LoadOkAsync(string clientId, string url, object loadParams)
        {
            var (status, body) = await m_host.LoadAsync(clientId, url, loadParams);
            Assert.True(status == HttpStatusCode.OK, $"{url}: {status} {body}");
            return body;
        }

        [Fact]
        public async Task ObjectIsLoadedValidatedAndGetsDictionaryValues()
        {
            var clientId = await m_host.OpenSessionAsync();
            var identifier = ByNumbers("61:44:0050706:58");

            // DataLoad comes first because Valid reads the objects it stored for these numbers.
            var load = await LoadOkAsync(clientId, "/MSUROIDictionary/DataLoad", new { identifier });
            var valid = await LoadOkAsync(clientId, "/MSUROIDictionary/Valid", new { identifier });
            // The search text matches part of a value's name. values[0][0] is the first match for
            // the first dictionary requested.
            var values = await LoadOkAsync(clientId, "/MSUROIDictionary/LoadDictValues", new { dicts = new[] { new { DictParamCode = "OBJ_PURPOSE", SearchText = "нежил" } } });
            var record = valid["records"].Single();
            // Links the loaded object to the chosen purpose value, and the Valid call that follows
            // must then show that value's name in the purpose column.
            var saved = await LoadOkAsync(clientId, "/MSUROIDictionary/ObjectsDictsSave", new
            {
                list = new[] { new { ObjectLink = (int)record["link"], ParamCode = "OBJ_PURPOSE", ValueLink = (int)values[0][0]["link"] } }
            });
            var after = await LoadOkAsync(clientId, "/MSUROIDictionary/Valid", new { identifier });

            Assert.True((bool)load["success"], (string)load["message"]);
            Assert.Equal("Помещение", (string)record["obj_type"]);
            Assert.Equal("02:Нежилое", $"{values[0][0]["code"]}:{values[0][0]["name"]}");
            Assert.True((bool)saved);
            Assert.Equal("Нежилое", (string)after["records"].Single()["purpose"]);
        }

        [Fact]
        public async Task MalformedCadastralNumberIsRefused()
        {
            var clientId = await m_host.OpenSessionAsync();

            // One valid and one malformed number are sent. The answer must report failure and name
            // the malformed number, even though the other number is valid.
            var load = await LoadOkAsync(clientId, "/MSUROIDictionary/DataLoad", new { identifier = ByNumbers("61:44:0050706:58", "61-44-58") });

            Assert.False((bool)load["success"]);
            Assert.Equal("Неверный кадастровый номер «61-44-58»: ожидается вид АА:ББ:ВВВВВВВ:КК.", (string)load["message"]);
        }

        [Fact]
        public async Task AddressIsParsedAndItsObjectsLoaded()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The object is deleted first, so the SELECT below can find it only if this DataLoad
            // stored it, not an earlier run.
            await TestDatabase.ScalarAsync("DELETE FROM dbo.roi_object WHERE cad_num = '61:02:0600010:1234'");

            var load = await LoadOkAsync(clientId, "/MSUROIDictionary/DataLoad", new
            {
                identifier = new { ObjectCode = "ROI_INFO", Address = "Ростовская обл, Аксайский р-н, г Аксай, ул Платова, д 3", SearchSettings = new { SearchType = "ByAddress" } }
            });

            Assert.True((bool)load["success"], (string)load["message"]);
            Assert.Equal("Здание", await TestDatabase.ScalarAsync("SELECT obj_type FROM dbo.roi_object WHERE cad_num = '61:02:0600010:1234'"));
        }

        [Fact]
        public async Task LostConnectionAbortsTheLoad()
        {
            var clientId = await m_host.OpenSessionAsync();
            // Points the ROI service at an address where the test expects the connection to fail.
            // The finally block puts back the StandInServer address so that later tests in the
            // shared collection still reach it.
            await SmevHost.SetRoiAddressAsync("http://127.0.0.1:9/roi");
            try
            {
                // LoadAsync is called directly rather than LoadOkAsync because a 400 is the
                // expected answer here.
                var (status, body) = await m_host.LoadAsync(clientId, "/MSUROIDictionary/DataLoad", new { identifier = ByNumbers("61:44:0050706:59") });

                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("Разрыв соединения с Росреестр Онлайн.", (string)body["Message"]);
            }
            finally
            {
                await SmevHost.SetRoiAddressAsync(new System.Uri(m_host.StandInUri, "roi").ToString());
            }
        }

        [Fact]
        public async Task ValueFromAnotherDictionaryIsNotSaved()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The upsert makes the row exist with its status cleared on every run, and RETURNING
            // link gives its key for the save request.
            var objectLink = await TestDatabase.ScalarAsync("INSERT INTO dbo.roi_object (cad_num) VALUES ('61:44:0000000:1') ON CONFLICT (cad_num) DO UPDATE SET status = NULL RETURNING link");
            // This value belongs to the OBJ_OWNERSHIP dictionary but is submitted below under
            // ParamCode OBJ_PURPOSE, which the server must refuse with a 400.
            var ownership = await TestDatabase.ScalarAsync("SELECT link FROM dbo.dict_param_value WHERE param_code = 'OBJ_OWNERSHIP' AND code = '01'");

            var (status, body) = await m_host.LoadAsync(clientId, "/MSUROIDictionary/ObjectsDictsSave", new
            {
                list = new[] { new { ObjectLink = objectLink, ParamCode = "OBJ_PURPOSE", ValueLink = ownership } }
            });

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal($"Значение {ownership} не из справочника OBJ_PURPOSE.", (string)body["Message"]);
        }

        [Fact]
        public async Task ListsInitialiseAndRefreshOnTheObjectsOfTheirNumbers()
        {
            var clientId = await m_host.OpenSessionAsync();
            var identifier = ByNumbers("61:44:0050706:59");
            // Loads the object first so that Init and Refresh have a record to list.
            await LoadOkAsync(clientId, "/MSUROIDictionary/DataLoad", new { identifier });

            var init = await LoadOkAsync(clientId, "/MSUROIDictionary/Init", new { identifier });
            // Refresh takes the idCache returned by Init as a plain string. The legacy Refresh
            // below takes it wrapped in an object with an Id property.
            var refreshed = await LoadOkAsync(clientId, "/MSUROIDictionary/Refresh", new { cache = (string)init["idCache"], identifier });
            var legacy = await LoadOkAsync(clientId, "/MSUROIDictionaryLegacy/Init", new { identifier });
            var legacyRefreshed = await LoadOkAsync(clientId, "/MSUROIDictionaryLegacy/Refresh", new { identifier, cache = new { Id = (string)legacy["idCache"] } });

            Assert.Equal(new[] { "61:44:0050706:59" }, refreshed["records"].Select(row => (string)row["cad_num"]));
            Assert.Equal(new[] { "61:44:0050706:59" }, legacyRefreshed["records"].Select(row => (string)row["cad_num"]));
        }
    }
}
