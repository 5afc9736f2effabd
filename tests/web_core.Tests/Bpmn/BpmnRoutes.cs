/*
 * Builds and saves BPMN routes for the tests and deletes them again. CreateRouteDataAsync asks
 * BPMNAdapter for the tables of an unsaved route. It fills them with three nodes chained by two
 * connections, each connection with its bend points. SaveRouteAsync passes that DataSet to the
 * adapter's save and returns the new route's integer link. NewCode gives each test a prefix, and
 * DeleteRoutesAsync removes every route whose code starts with it, together with the schedules
 * that point at those routes.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using web_core.Tests.Data;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// Routes in the bpms_* tables for the tests: a new route's tables from the adapter, filled with
    /// three objects (start, task, end) and two connections, saved under a unique code.
    /// </summary>
    internal static class BpmnRoutes
    {
        public const string ObjCode = "BPMS_ROUTER";

        public static async Task<DataSet> CreateRouteDataAsync(string code)
        {
            // The identifier's link "-1" loads the tables of a new route; the next lines rely on
            // bpms_router already holding one head row.
            var outcome = await new BPMNAdapter().LoadOutcomeAsync(TestDatabase.CreateArguments(), new BPMNIdentifier(ObjCode, "-1"));
            var data = outcome.Data;
            var head = data.Tables["bpms_router"].Rows[0];
            head["router_code"] = code;
            head["router_name"] = "Согласование " + code;

            var objects = data.Tables["bpms_object"];
            objects.Rows.Add(NewObject(objects, "start", "Начало", 1, "StartEvent", 10, 20, 1));
            objects.Rows.Add(NewObject(objects, "check", "Проверка", 3, "Task", 110, 20, 2));
            objects.Rows.Add(NewObject(objects, "end", "Окончание", 2, "EndEvent", 210, 20, 3));

            var links = data.Tables["bpms_object_link"];
            var details = data.Tables["bpms_object_link_detail"];
            // Connections name their ends by obj_code, so l1 joins start to check and l2 joins
            // check to end.
            foreach (var (linkCode, from, to) in new[] { ("l1", "start", "check"), ("l2", "check", "end") })
            {
                var link = links.NewRow();
                link["objlink_code"] = linkCode;
                link["objlink_name"] = from + "-" + to;
                link["objcode_from"] = from;
                link["objcode_to"] = to;
                link["out_point"] = 2;
                link["in_point"] = 4;
                links.Rows.Add(link);
                // Each connection gets two bend points, orders 0 and 1, at x 50 and 150 with y 30.
                for (var i = 0; i < 2; i++)
                {
                    var detail = details.NewRow();
                    detail["objlink_code"] = linkCode;
                    detail["orders"] = i;
                    detail["dXPos"] = 50 + i * 100;
                    detail["dYPos"] = 30;
                    details.Rows.Add(detail);
                }
            }

            return data;
        }

        public static async Task<int> SaveRouteAsync(string code)
        {
            return await new BPMNAdapter().SaveRouteAsync(TestDatabase.CreateArguments(), await CreateRouteDataAsync(code));
        }

        public static async Task DeleteRoutesAsync(string codePrefix)
        {
            // One statement does both deletes: the CTE deletes the matching routes and hands their
            // guids to the outer DELETE, which removes schedules pointing at them. The prefix gets
            // a trailing % so that code_a and code_b both match.
            await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(codePrefix + "%"), CommandType.Text,
                "WITH r AS (DELETE FROM dbo.bpms_router WHERE router_code LIKE $1 RETURNING guid) DELETE FROM dbo.bpms_schedules WHERE bpms_object IN (SELECT guid FROM r)");
        }

        public static string NewCode()
        {
            // "T" plus the first 12 hex digits of a new GUID gives 13 characters, so codes from
            // separate tests are very unlikely to share a prefix.
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Every node is 80 by 40 and uses its name as its label; type and obj_type_code come in
        /// pairs, here 1 with StartEvent, 3 with Task and 2 with EndEvent.
        /// </summary>
        private static DataRow NewObject(DataTable table, string code, string name, int type, string typeCode, int x, int y, int order)
        {
            var row = table.NewRow();
            row["obj_code"] = code;
            row["obj_name"] = name;
            row["type"] = type;
            row["obj_type_code"] = typeCode;
            row["dXPos"] = x;
            row["dYPos"] = y;
            row["dWidth"] = 80;
            row["dHeight"] = 40;
            row["lbl_title"] = name;
            row["orders"] = order;
            return row;
        }
    }
}
