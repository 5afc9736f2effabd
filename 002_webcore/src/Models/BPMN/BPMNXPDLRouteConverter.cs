/*
 * Writes a parsed BPMNRoute into the four route tables of a data set. It adds one head row, one
 * row per element, one row per connection and one detail row per connection point. All four tables
 * and the named columns must exist in the data set. A missing table leaves a null reference, and a
 * missing column makes the indexer throw.
 */
using Allabex.Meta.DomainObjects;
using System.Data;
using System.Drawing;

namespace web_core.Models.BPMN
{
    public class BPMNXPDLRouteConverter
    {
        public static void FillOutcome(BPMNRoute route, DataSet ds)
        {
            DataTable objectHeadTable = ds.Tables["bpms_router"];
            DataTable bpmnObjectTable = ds.Tables["bpms_object"];
            DataTable bpmnObjectLinkTable = ds.Tables["bpms_object_link"];
            DataTable bpmnObjectLinkDetailTable = ds.Tables["bpms_object_link_detail"];

            // Existing rows are dropped rather than merged, so the data set ends up holding only
            // this route.
            objectHeadTable.Rows.Clear();
            bpmnObjectTable.Rows.Clear();
            bpmnObjectLinkTable.Rows.Clear();
            bpmnObjectLinkDetailTable.Rows.Clear();

            FillHeadTable(route.RouterInfo, objectHeadTable);
            FillElementsTable(route.Elements, bpmnObjectTable);
            FillConnectionsTable(route.Connections, bpmnObjectLinkTable, bpmnObjectLinkDetailTable);
        }

        private static void FillHeadTable(BPMNRouteInfo routeInfo, DataTable table)
        {
            var newRow = table.NewRow();
            newRow["scale"] = routeInfo.Scale;
            // SName is preferred, and Name is used only when SName is null.
            newRow["router_name"] = routeInfo.SName ?? routeInfo.Name;
            newRow["guid"] = routeInfo.ID;

            table.Rows.Add(newRow);
        }

        private static void FillElementsTable(System.Collections.Generic.List<BPMNElement> elements, DataTable table)
        {
            foreach (var element in elements)
            {
                var newRow = table.NewRow();

                newRow["obj_name"] = element.Title;
                newRow["note"] = element.Note;
                newRow["dXPos"] = element.Position.X;
                newRow["dYPos"] = element.Position.Y;
                // "type" stores the enum value and "obj_type_code" stores its name as text.
                newRow["type"]  = element.BPMNElementType;
                newRow["obj_type_code"] = element.BPMNElementType.ToString();
                newRow["obj_code"] = element.Code;
                newRow["lbl_title"] = element.TitleContent;
                newRow["lbl_dwidth"] = element.TitleSize.Width;
                newRow["lbl_dheight"] = element.TitleSize.Height;
                newRow["lbl_dxpos"] = element.TitlePosition.X;
                newRow["lbl_dypos"] = element.TitlePosition.Y;

                table.Rows.Add(newRow);
            }
        }

        private static void FillConnectionsTable(System.Collections.Generic.List<BPMNConnection> connections, DataTable connectionsTable, DataTable detailsTable)
        {
            foreach (var conn in connections)
            {
                var points = conn.LinePoints;
                var newRow = connectionsTable.NewRow();

                newRow["objlink_name"] = conn.Title;
                newRow["note"] = conn.Note;
                newRow["objcode_from"] = conn.Source;
                newRow["objcode_to"] = conn.Recip;
                // ConnectPoint carries two values: X goes to out_point and Y goes to in_point.
                newRow["out_point"] = conn.ConnectPoint.X;
                newRow["in_point"] = conn.ConnectPoint.Y;

                newRow["lbl_title"] = conn.TitleContent;
                newRow["lbl_dwidth"] = conn.TitleSize.Width;
                newRow["lbl_dheight"] = conn.TitleSize.Height;
                newRow["lbl_dxpos"] = conn.TitlePosition.X;
                newRow["objlink_code"] = conn.Code;
                newRow["lbl_dypos"] = conn.TitlePosition.Y;

                connectionsTable.Rows.Add(newRow);

                // A connection with a null or empty point list gets no detail rows.
                if (!(points != null && points.Count > 0))
                {
                    continue;
                }

                // "orders" holds the zero-based index, which keeps the point sequence. For
                // example, three points give rows 0, 1 and 2, all tied to the connection through
                // objlink_code.
                for (var innerIndex = 0; innerIndex < points.Count; innerIndex++)
                {
                    Point point = points[innerIndex];
                    DataRow detailNewRow = detailsTable.NewRow();
                    detailNewRow["objlink_code"] = conn.Code;
                    detailNewRow["orders"] = innerIndex;
                    detailNewRow["dXPos"] = point.X;
                    detailNewRow["dYPos"] = point.Y;
                    detailsTable.Rows.Add(detailNewRow);
                }
            }
        }
    }
}
