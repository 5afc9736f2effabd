/*
 * Requests macros by name from two controllers of the shared BPMN host and checks the function
 * lists they return. GetMacroAsync sends a plain GET with no session header. It parses the body as
 * a JSON array of functions, each with a Name and a Param list, and some with a Condition. The
 * unknown name is checked on its own because its 204 answer has no body to parse.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// The MSS and SMU macros served by name through /{Controller}/GetMacro.
    /// </summary>
    [Collection(BpmnCollection.NAME)]
    public class MacroTests
    {
        private readonly BpmnHost m_factory;

        public MacroTests(BpmnHost factory)
        {
            m_factory = factory;
        }

        /// <summary>
        /// Asserts 200 with the body as the failure message, so a server error shows its text.
        /// </summary>
        private async Task<JArray> GetMacroAsync(string controller, string macroName)
        {
            var response = await m_factory.CreateClient().GetAsync($"/{controller}/GetMacro?macroName={macroName}");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JArray.Parse(body);
        }

        [Fact]
        public async Task MssMacroReturnsItsFunctionList()
        {
            var functions = await GetMacroAsync("MSSMacroInvocation", "NewCardInAA");

            Assert.Equal(new[] { "MSS.CheckNewDocument", "MSS.EditCardAA", "GetDict", "Mss.ClearDictionaryData", "GetDict", "Budget.Document.DocumentEditFromEdit" },
                functions.Select(function => (string)function["Name"]));
            // Index 2 is the first of the two GetDict calls in the list.
            var paramValues = functions[2]["Param"].Single(param => (string)param["Name"] == "ParamValues");
            Assert.Equal("{1},{2}", (string)paramValues["Value"]);
            Assert.Equal("1.LINK_A,1.LINK", (string)paramValues["Rel"]);
        }

        [Fact]
        public async Task SmuMacroDisablesOwnerControlsOfTheSecondTable()
        {
            var functions = await GetMacroAsync("SMUMacroInvocation", "MsuEgrpSubHistDocLoad");

            Assert.Equal(17, functions.Count);
            Assert.All(functions, function => Assert.Equal("DisableControlsByValues", (string)function["Name"]));
            Assert.Equal("'{1.Status}'!='Проект'", (string)functions.Last()["Condition"]);

            // Splits a function's comma-separated ctrlIDs and trims each part, so "2.ul_name,
            // 2.ogrn" gives two clean ids.
            string[] CtrlIds(JToken function) => ((string)function["Param"].Single(param => (string)param["Name"] == "ctrlIDs")["Value"])
                .Split(',').Select(id => id.Trim()).ToArray();
            Assert.Contains("2.ul_name", CtrlIds(functions.First()));
            Assert.Contains("2.ogrn", CtrlIds(functions.Last()));
            // Every id across all 17 functions must be one digit, a dot and a word, as in 2.ogrn.
            Assert.All(functions.SelectMany(CtrlIds), id => Assert.Matches(@"^\d\.\w+$", id));
        }

        [Fact]
        public async Task UnknownMacroGivesNoContent()
        {
            // Sent directly rather than through GetMacroAsync, since a No Content answer holds no
            // JSON array.
            var response = await m_factory.CreateClient().GetAsync("/MSSMacroInvocation/GetMacro?macroName=NoSuchMacro");

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
    }
}
