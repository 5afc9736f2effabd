/*
 * Calls BPMNEximModel directly, resolved through SimpleModelProvider with a data source on the
 * test database, to export routes and read them back. The host is only needed so the program is
 * running. Its Services property starts it, and export and import then use the licensing mode that
 * started program carries. Each instance writes files into its own temp folder, created in
 * InitializeAsync and deleted recursively, together with the routes, in DisposeAsync. Routes are
 * saved through BpmnRoutes under the instance's code, and imported copies are loaded back through
 * BPMNAdapter for checking.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Meta.DomainModels;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using web_core.Models.BPMN;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// Export and import of routes behind the licence check (BPMNEximModel, BPMNXPDLRouteConverter),
    /// in the started program, whose licensing mode the model's calls carry.
    /// </summary>
    [Collection(BpmnCollection.NAME)]
    public class BpmnEximModelTests : IAsyncLifetime
    {
        private readonly string m_code = BpmnRoutes.NewCode();
        /// <summary>
        /// A GUID in the name keeps each instance's files apart.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "bpmn-tests-" + Guid.NewGuid().ToString("N"));

        public BpmnEximModelTests(BpmnHost host)
        {
            // Reading Services makes WebApplicationFactory start the program; the assertion keeps
            // that access.
            Assert.NotNull(host.Services);
        }

        public Task InitializeAsync()
        {
            Directory.CreateDirectory(m_folder);
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            Directory.Delete(m_folder, true);
            await BpmnRoutes.DeleteRoutesAsync(m_code);
        }

        private static BPMNEximModel CreateModel()
        {
            return SimpleModelProvider.ResolveModel<BPMNEximModel>(new DataSource(TestDatabase.CreateConnectionSettings()));
        }

        /// <summary>
        /// Each link entry is [objCode, link, link]. Path is a file for Dict and XPDL exports and a
        /// folder for Router exports. IsWeb with PathWeb makes the result's HtmlBody carry a
        /// download link that names the file.
        /// </summary>
        private BPMNEximObject CreateExport(BPMNExport type, string path, params int[] links)
        {
            return new BPMNEximObject
            {
                IsExportXml = true,
                BPMNExport = type,
                ObjCode = BpmnRoutes.ObjCode,
                Links = links.Select(link => new[] { BpmnRoutes.ObjCode, link.ToString(), link.ToString() }).ToList(),
                Path = path,
                IsWeb = true,
                PathWeb = "http://host/BPMNExim/DownloadExportFile",
                SessionId = "s1"
            };
        }

        [Fact]
        public async Task ExportedDictionaryImportsAgainAsNewRoutes()
        {
            var first = await BpmnRoutes.SaveRouteAsync(m_code + "_a");
            var second = await BpmnRoutes.SaveRouteAsync(m_code + "_b");
            var model = CreateModel();
            var file = Path.Combine(m_folder, "dict.xml");

            // Both routes go into one dictionary file, which is then imported as a whole.
            var export = await model.ExportModelAsync(CreateExport(BPMNExport.Dict, file, first, second), null);
            var import = await model.ImportModelAsync(new BPMNEximObject { BPMNExport = BPMNExport.Import, Files = new[] { file } }, null);

            Assert.Equal(0, export.Result);
            Assert.Contains("fileName=dict.xml", export.HtmlBody);
            Assert.Equal(0, import.Result);
            var imported = import.Data.Tables["routes"].Rows.Cast<DataRow>().ToList();
            // The routes table lists the imported codes in the order they were exported.
            Assert.Equal(new[] { m_code + "_a", m_code + "_b" }, imported.Select(row => (string)row["router_code"]));
            var copy = await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), (int)imported[1]["link"]);
            // The import saves a new route and does not reuse the exported link.
            Assert.NotEqual(second, (int)imported[1]["link"]);
            Assert.Equal(3, copy.Tables["bpms_object"].Rows.Count);
            Assert.Equal(4, copy.Tables["bpms_object_link_detail"].Rows.Count);
        }

        [Fact]
        public async Task RouterFilesAreReadForTheEditorWithoutSaving()
        {
            var link = await BpmnRoutes.SaveRouteAsync(m_code);
            var model = CreateModel();

            // A Router export to a folder names each file after its link, e.g. link 42 becomes
            // "42.xml".
            await model.ExportModelAsync(CreateExport(BPMNExport.Router, m_folder, link), null);
            var result = await model.ImportRouterAsync(new BPMNEximObject { Files = new[] { Path.Combine(m_folder, link + ".xml") } }, null);

            // The result is keyed by file name and holds that file's route outcome.
            var route = Assert.Single(result);
            Assert.Equal(link + ".xml", route.Key);
            Assert.Equal(m_code, route.Value.Data.Tables["bpms_router"].Rows[0]["router_code"]);
            Assert.Equal(2, route.Value.Data.Tables["bpms_object_link"].Rows.Count);
        }

        [Fact]
        public async Task UnreadableRouterFileIsReportedUnderAnEmptyKey()
        {
            var file = Path.Combine(m_folder, "broken.xml");
            // Well-formed XML that holds no route.
            File.WriteAllText(file, "<nothing/>");

            var result = await CreateModel().ImportRouterAsync(new BPMNEximObject { Files = new[] { file } }, null);

            var failure = Assert.Single(result);
            // A failure is keyed by an empty string, with Result -1 and the file name in HtmlBody.
            Assert.Equal(string.Empty, failure.Key);
            Assert.Equal(-1, failure.Value.Result);
            Assert.Contains("broken.xml", failure.Value.HtmlBody);
        }

        [Fact]
        public async Task XpdlExportReadsBackIntoTheEditorTables()
        {
            var link = await BpmnRoutes.SaveRouteAsync(m_code);
            var model = CreateModel();
            var file = Path.Combine(m_folder, "route.xpdl");
            await model.ExportModelAsync(CreateExport(BPMNExport.XPDL, file, link), null);

            // StructStateConnTable must exist beforehand, because ImportXPDL fills it, two rows
            // here.
            var route = new BPMNRoute { RouterInfo = new BPMNRouteInfo { StructStateConnTable = new DataTable() } };
            Assert.True(model.ImportXPDL(route, file, out _));
            // Loading link -1 and cloning the DataSet gives the editor's empty table schema for
            // FillOutcome to fill.
            var data = (await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), -1)).Clone();
            BPMNXPDLRouteConverter.FillOutcome(route, data);

            Assert.Equal("Согласование " + m_code, data.Tables["bpms_router"].Rows[0]["router_name"]);
            var objects = data.Tables["bpms_object"].Rows.Cast<DataRow>().ToList();
            Assert.Equal(new[] { "StartEvent", "Task", "EndEvent" }, objects.Select(row => (string)row["obj_type_code"]));
            // The types map start, task and end to 1, 3 and 2.
            Assert.Equal(new[] { 1, 3, 2 }, objects.Select(row => (int)row["type"]));
            Assert.Equal(210, objects[2]["dXPos"]);
            Assert.Equal(new[] { "start>check", "check>end" },
                data.Tables["bpms_object_link"].Rows.Cast<DataRow>().Select(row => row["objcode_from"] + ">" + row["objcode_to"]));
            // Each of the two links has two detail points, at x 50 and 150.
            Assert.Equal(new[] { 50, 150, 50, 150 }, data.Tables["bpms_object_link_detail"].Rows.Cast<DataRow>().Select(row => (int)row["dXPos"]));
            Assert.Equal(2, route.RouterInfo.StructStateConnTable.Rows.Count);
        }
    }
}
