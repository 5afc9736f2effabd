/*
 * Exports business-process routes, loaded through a BPMNAdapter, as DataSet XML with an inline
 * schema or as XPDL 2.2 documents, and imports them back. On export, each selected route is loaded
 * first. All routes then go into one file, or one file per route when the target path is an
 * existing folder, and an HTML report with links is returned. On import, a DataSet XML file is
 * split into one set per header row of the router table, and each set is either saved as a new
 * route or returned unsaved. The XPDL part maps object rows to activities and link rows to
 * transitions with their coordinates, and reads them back into a BPMNRoute. Missing columns,
 * elements and attributes fall back to empty text or zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;

namespace Allabex.Meta.DomainModels
{
    /// <summary>
    /// Выгрузка и загрузка маршрутов бизнес-процессов. Форматы:
    /// <list type="bullet">
    /// <item>справочник (<see cref="BPMNExport.Dict"/>) — XML набора строк (со схемой) с таблицами всех
    /// выбранных маршрутов; загрузка сохраняет каждый маршрут в базе как новый;</item>
    /// <item>маршрут (<see cref="BPMNExport.Router"/>) — XML набора строк одного маршрута; загрузка
    /// возвращает набор для редактора, не сохраняя его;</item>
    /// <item>XPDL 2.2 (WfMC) — процесс с действиями (объектами) и переходами (связями) и их
    /// координатами.</item>
    /// </list>
    /// </summary>
    public class BPMNEximModel : BaseModel
    {
        /// <summary>
        /// Every element written is put in this namespace, but the readers match elements by local
        /// name only, so files that use another namespace or none are still read.
        /// </summary>
        private static readonly XNamespace m_xpdl = "http://www.wfmc.org/2009/XPDL2.2";

        /// <summary>
        /// One adapter instance serves every call on this model; it loads routes by their integer
        /// link and saves new ones.
        /// </summary>
        private BPMNAdapter Adapter { get; } = new BPMNAdapter();

        #region Выгрузка

        /// <summary>
        /// Выгружает маршруты <see cref="BPMNEximObject.Links"/> в файл <see cref="BPMNEximObject.Path"/>
        /// (один файл) или в папку <see cref="BPMNEximObject.Path"/> (файл на маршрут, имя — идентификатор
        /// выгрузки).
        /// </summary>
        /// <returns>Протокол со ссылками на скачивание файлов (<see cref="BPMNEximObject.PathWeb"/>);
        /// <see cref="HtmlResult.Result"/> -1, если выгружать нечего.</returns>
        public async Task<HtmlResult> ExportModelAsync(BPMNEximObject obj, DataSource dataSource, CancellationToken cancellationToken = default)
        {
            // An explicitly passed data source takes precedence; otherwise the model's own source
            // is used.
            var args = new CommandArguments(dataSource ?? DataSource);
            var routes = new List<(string ExportId, DataSet Data)>();
            // Each link is a string array: item 1 holds the integer route link, and the optional
            // item 2 holds an export id used as the file name. A null list means no routes, so the
            // result is -1.
            foreach (var link in obj.Links ?? new List<string[]>())
            {
                var linkCode = link.Length > 1 ? link[1] : null;
                // Entries with no second item or a non-integer one are skipped without a report;
                // for example, ["x", "abc"] contributes nothing.
                if (!int.TryParse(linkCode, out var routeLink))
                {
                    continue;
                }

                var data = await Adapter.LoadRouteAsync(args, routeLink, cancellationToken);
                // A route counts only if its header table has rows, so a link that loads nothing
                // is dropped instead of producing an empty file.
                if (data.Tables[BPMNAdapter.RouterTable].Rows.Count > 0)
                {
                    // Without an export id the link code names the file; for example, ["x", "42"]
                    // becomes "42.xml" in folder mode.
                    routes.Add((link.Length > 2 ? link[2] : linkCode, data));
                }
            }

            if (routes.Count == 0)
            {
                return new HtmlResult("Нет маршрутов для выгрузки.", -1);
            }

            var extension = obj.BPMNExport == BPMNExport.XPDL ? ".xpdl" : ".xml";
            // The mode depends only on whether Path is an existing folder. Any other path,
            // including one that does not exist yet, receives all routes in one file, and no
            // extension is added to it.
            var isSingleFile = !Directory.Exists(obj.Path);
            var files = new List<string>();
            if (isSingleFile)
            {
                WriteFile(obj, routes.Select(route => route.Data).ToList(), obj.Path);
                files.Add(obj.Path);
            }
            else
            {
                foreach (var (exportId, data) in routes)
                {
                    // Two routes with the same export id map to the same path: the later one
                    // overwrites the file, and the link is listed twice in the report.
                    var path = Path.Combine(obj.Path, exportId + extension);
                    WriteFile(obj, new List<DataSet> { data }, path);
                    files.Add(path);
                }
            }

            var body = new StringBuilder($"Выгружено маршрутов: {routes.Count}.<br/>");
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                // In web mode the link points to PathWeb with the session id and file name escaped
                // as query values; otherwise it is the local file path.
                var url = obj.IsWeb
                    ? $"{obj.PathWeb}?sessionId={Uri.EscapeDataString(obj.SessionId ?? string.Empty)}&fileName={Uri.EscapeDataString(fileName)}"
                    : file;
                // Both the URL and the visible name are HTML-encoded because the report body is
                // inserted as HTML.
                body.Append($"<a href=\"{WebUtility.HtmlEncode(url)}\">{WebUtility.HtmlEncode(fileName)}</a><br/>");
            }

            return new HtmlResult(body.ToString(), 0);
        }

        /// <summary>
        /// The XPDL format goes to its own writer. The other two formats differ only in the DataSet
        /// name and are written identically.
        /// </summary>
        private static void WriteFile(BPMNEximObject obj, List<DataSet> routes, string path)
        {
            if (obj.BPMNExport == BPMNExport.XPDL)
            {
                WriteXpdl(routes, obj.Caption, path);
                return;
            }

            var data = new DataSet(obj.BPMNExport == BPMNExport.Dict ? "BPMNDict" : "BPMNRoute");
            foreach (var route in routes)
            {
                // MissingSchemaAction.Add lets each merged route add tables or columns it has that
                // earlier routes lacked, so the first route does not fix the schema.
                data.Merge(route, false, MissingSchemaAction.Add);
            }

            // The inline schema is what lets ReadDataSet restore column types with
            // XmlReadMode.ReadSchema on import.
            data.WriteXml(path, XmlWriteMode.WriteSchema);
        }

        #endregion

        #region Загрузка

        /// <summary>
        /// Загружает маршруты из файлов справочника (или маршрута) и сохраняет каждый в базе как новый.
        /// </summary>
        /// <returns>Протокол; <see cref="HtmlResult.Data"/> — таблица "routes" (файл, код маршрута,
        /// новый идентификатор); <see cref="HtmlResult.Result"/> -1, если хотя бы один файл не загружен.</returns>
        public async Task<HtmlResult> ImportModelAsync(BPMNEximObject obj, DataSource dataSource, CancellationToken cancellationToken = default)
        {
            var args = new CommandArguments(dataSource ?? DataSource);
            // This table is returned as HtmlResult.Data: one row per saved route, holding the
            // source file name, route code and the link assigned by the adapter.
            var imported = new DataTable("routes");
            imported.Columns.Add("file", typeof(string));
            imported.Columns.Add("router_code", typeof(string));
            imported.Columns.Add("link", typeof(int));

            var body = new StringBuilder();
            var result = 0;
            // A null file list yields an empty report with result 0.
            foreach (var file in obj.Files ?? Array.Empty<string>())
            {
                var fileName = Path.GetFileName(file);
                // Errors are caught per file, so one bad file sets the result to -1 while the
                // remaining files are still processed. Routes of a file that were saved before its
                // failure stay saved.
                try
                {
                    // SplitRoutes is lazy, so each route is saved before the next one is split
                    // from the file.
                    foreach (var route in SplitRoutes(ReadDataSet(file)))
                    {
                        // Each split set has exactly one header row, so row 0 is that route's own
                        // code.
                        var code = Convert.ToString(route.Tables[BPMNAdapter.RouterTable].Rows[0]["router_code"]);
                        var link = await Adapter.SaveRouteAsync(args, route, cancellationToken);
                        imported.Rows.Add(fileName, code, link);
                        body.Append(WebUtility.HtmlEncode($"{fileName}: маршрут {code} загружен (идентификатор {link}).")).Append("<br/>");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is excluded by the filter above, so it propagates out and stops
                    // the whole import rather than being reported as a file error.
                    result = -1;
                    body.Append(WebUtility.HtmlEncode($"{fileName}: ошибка загрузки: {ex.Message}")).Append("<br/>");
                }
            }

            var data = new DataSet();
            data.Tables.Add(imported);
            return new HtmlResult(body.ToString(), result) { Data = data };
        }

        /// <summary>
        /// Читает маршрут из каждого файла, не сохраняя его.
        /// </summary>
        /// <returns>Имя файла → результат с набором строк маршрута в <see cref="HtmlResult.Data"/>; при
        /// ошибке — единственный ключ "" с текстом ошибки.</returns>
        public Task<Dictionary<string, HtmlResult>> ImportRouterAsync(BPMNEximObject obj, DataSource dataSource, CancellationToken cancellationToken = default)
        {
            // Results are keyed by file name alone, so a later file with the same name in another
            // folder replaces the earlier entry.
            var result = new Dictionary<string, HtmlResult>();
            foreach (var file in obj.Files ?? Array.Empty<string>())
            {
                var fileName = Path.GetFileName(file);
                try
                {
                    // Only the first route of each file is returned; further header rows are never
                    // split. A file whose router table has no rows is reported as having no route.
                    var route = SplitRoutes(ReadDataSet(file)).FirstOrDefault()
                                ?? throw new InvalidDataException("в файле нет маршрута");
                    result[fileName] = new HtmlResult(string.Empty, 0) { Data = route };
                }
                catch (Exception ex)
                {
                    // The first failing file discards the results already gathered for earlier
                    // files; the caller receives only the single error entry with result -1.
                    return Task.FromResult(new Dictionary<string, HtmlResult>
                    {
                        [string.Empty] = new HtmlResult($"Ошибка загрузки маршрута из файла {fileName}: {ex.Message}", -1)
                    });
                }
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Читает первый процесс файла XPDL в <paramref name="route"/>: заголовок, объекты и связи; связи
        /// добавляются и в общую таблицу <see cref="BPMNRouteInfo.StructStateConnTable"/>.
        /// </summary>
        /// <returns>false и текст ошибки, если файл не прочитан.</returns>
        public bool ImportXPDL(BPMNRoute route, string file, out string error)
        {
            // Any exception from reading becomes false plus a message with the file name. The
            // route may already be partly overwritten when that happens, because ReadXpdl clears
            // and refills its lists as it goes.
            try
            {
                ReadXpdl(route, file);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = $"Ошибка чтения XPDL из файла {Path.GetFileName(file)}: {ex.Message}";
                return false;
            }
        }

        private static DataSet ReadDataSet(string file)
        {
            var data = new DataSet();
            // ReadSchema applies the inline schema written by WriteFile, so column types match the
            // exported ones.
            data.ReadXml(file, XmlReadMode.ReadSchema);
            // Files without the router table are rejected here, before SplitRoutes indexes into
            // that table.
            if (data.Tables[BPMNAdapter.RouterTable] == null)
            {
                throw new InvalidDataException("в файле нет таблицы bpms_router");
            }

            return data;
        }

        /// <summary>
        /// Делит набор по строкам bpms_router: для каждого маршрута — его заголовок и строки остальных
        /// таблиц с его идентификатором в router.
        /// </summary>
        private static IEnumerable<DataSet> SplitRoutes(DataSet data)
        {
            var head = data.Tables[BPMNAdapter.RouterTable];
            foreach (DataRow headRow in head.Rows)
            {
                // Clone copies tables, columns and constraints without rows, so every route set
                // keeps every table of the file, even those it has no rows in.
                var route = data.Clone();
                route.Tables[BPMNAdapter.RouterTable].ImportRow(headRow);
                // Links are compared as strings with each child row's router value; for example,
                // header link 7 takes child rows whose router is "7".
                var link = Convert.ToString(headRow["link"]);
                // The guid matches tables that have no router column but do have a bpms_object
                // column. Without a guid column in the header, such rows can only be taken through
                // the single-header rule below.
                var guid = head.Columns.Contains("guid") ? Convert.ToString(headRow["guid"]) : null;
                foreach (DataTable table in data.Tables)
                {
                    if (table == head)
                    {
                        continue;
                    }

                    foreach (DataRow row in table.Rows)
                    {
                        var belongs = table.Columns.Contains("router")
                            ? Convert.ToString(row["router"]) == link
                            : table.Columns.Contains("bpms_object") && Convert.ToString(row["bpms_object"]) == guid;
                        // When the file holds only one header row, every row of every other table
                        // is taken whatever its router value, so a single-route file imports whole
                        // even if its child rows carry other or empty keys.
                        if (belongs || head.Rows.Count == 1)
                        {
                            route.Tables[table.TableName].ImportRow(row);
                        }
                    }
                }

                yield return route;
            }
        }

        #endregion

        #region XPDL

        private static void WriteXpdl(List<DataSet> routes, string caption, string path)
        {
            var processes = new XElement(m_xpdl + "WorkflowProcesses");
            foreach (var data in routes)
            {
                processes.Add(CreateProcess(data));
            }

            // This indexing needs at least one route with a header row, which the export
            // guarantees. A single route gives the package its guid; several routes get a fresh
            // GUID, so repeated multi-route exports differ.
            var firstGuid = Convert.ToString(routes[0].Tables[BPMNAdapter.RouterTable].Rows[0]["guid"]);
            var package = new XElement(m_xpdl + "Package",
                new XAttribute("Id", routes.Count == 1 ? firstGuid : Guid.NewGuid().ToString()),
                new XAttribute("Name", caption ?? string.Empty),
                new XElement(m_xpdl + "PackageHeader",
                    new XElement(m_xpdl + "XPDLVersion", "2.2"),
                    new XElement(m_xpdl + "Vendor", "Allabex")),
                processes);

            new XDocument(new XDeclaration("1.0", "utf-8", null), package).Save(path);
        }

        /// <summary>
        /// The header is the first row of the router table. The set must contain the bpms_object,
        /// bpms_object_link and bpms_object_link_detail tables, because their rows are read without
        /// checks.
        /// </summary>
        private static XElement CreateProcess(DataSet data)
        {
            var head = data.Tables[BPMNAdapter.RouterTable].Rows[0];
            var activities = new XElement(m_xpdl + "Activities");
            foreach (DataRow row in data.Tables["bpms_object"].Rows)
            {
                // The activity Id is obj_code, the same value that transitions reference in From
                // and To, so the links between nodes survive the round trip.
                activities.Add(new XElement(m_xpdl + "Activity",
                    new XAttribute("Id", Text(row, "obj_code")),
                    new XAttribute("Name", Text(row, "obj_name")),
                    new XElement(m_xpdl + "Description", Text(row, "note")),
                    CreateActivityKind(GetElementType(row)),
                    new XElement(m_xpdl + "NodeGraphicsInfos",
                        new XElement(m_xpdl + "NodeGraphicsInfo",
                            new XAttribute("Width", Number(row, "dWidth")),
                            new XAttribute("Height", Number(row, "dHeight")),
                            Coordinates(Number(row, "dXPos"), Number(row, "dYPos")))),
                    LabelAttributes(row)));
            }

            var transitions = new XElement(m_xpdl + "Transitions");
            var details = data.Tables["bpms_object_link_detail"];
            foreach (DataRow row in data.Tables["bpms_object_link"].Rows)
            {
                var code = Text(row, "objlink_code");
                // Bend points of a link are the detail rows with the same objlink_code, ordered by
                // the rounded "orders" value and written as Coordinates in that order.
                var points = details.Rows.Cast<DataRow>()
                    .Where(detail => Text(detail, "objlink_code") == code)
                    .OrderBy(detail => Number(detail, "orders"))
                    .Select(detail => Coordinates(Number(detail, "dXPos"), Number(detail, "dYPos")));
                var attributes = LabelAttributes(row);
                // ReadXpdl reads out_point and in_point back as the X and Y of the connection's
                // ConnectPoint.
                attributes.Add(ExtendedAttribute("out_point", Number(row, "out_point")));
                attributes.Add(ExtendedAttribute("in_point", Number(row, "in_point")));

                transitions.Add(new XElement(m_xpdl + "Transition",
                    new XAttribute("Id", code),
                    new XAttribute("From", Text(row, "objcode_from")),
                    new XAttribute("To", Text(row, "objcode_to")),
                    new XAttribute("Name", Text(row, "objlink_name")),
                    new XElement(m_xpdl + "Description", Text(row, "note")),
                    new XElement(m_xpdl + "ConnectorGraphicsInfos", new XElement(m_xpdl + "ConnectorGraphicsInfo", points)),
                    attributes));
            }

            // Of the process attributes, ReadXpdl reads scale back, replacing a missing,
            // unparsable or non-positive value with 100.
            return new XElement(m_xpdl + "WorkflowProcess",
                new XAttribute("Id", Text(head, "guid")),
                new XAttribute("Name", Text(head, "router_name")),
                new XElement(m_xpdl + "ProcessHeader", new XElement(m_xpdl + "Description", Text(head, "desc_note"))),
                new XElement(m_xpdl + "ExtendedAttributes",
                    ExtendedAttribute("code", Text(head, "router_code")),
                    ExtendedAttribute("scale", Number(head, "scale"))),
                activities,
                transitions);
        }

        /// <summary>
        /// ReadElementType is the inverse mapping. Any type without a case here is written as a
        /// task and therefore reads back as Task.
        /// </summary>
        private static XElement CreateActivityKind(BPMNElementType type)
        {
            switch (type)
            {
                case BPMNElementType.StartEvent:
                    return new XElement(m_xpdl + "Event", new XElement(m_xpdl + "StartEvent"));
                case BPMNElementType.EndEvent:
                    return new XElement(m_xpdl + "Event", new XElement(m_xpdl + "EndEvent"));
                case BPMNElementType.IntermediateEvent:
                    return new XElement(m_xpdl + "Event", new XElement(m_xpdl + "IntermediateEvent"));
                case BPMNElementType.Gateway:
                    return new XElement(m_xpdl + "Route");
                case BPMNElementType.SubProcess:
                    return new XElement(m_xpdl + "BlockActivity");
                default:
                    return new XElement(m_xpdl + "Implementation", new XElement(m_xpdl + "Task"));
            }
        }

        private static BPMNElementType GetElementType(DataRow row)
        {
            // Enum.TryParse ignores case and also accepts numeric strings, so IsDefined rejects
            // numbers that parse but name no member. For example, "gateway" gives Gateway, while
            // an undefined number falls through to the type column.
            if (Enum.TryParse(Text(row, "obj_type_code"), true, out BPMNElementType type) && Enum.IsDefined(typeof(BPMNElementType), type))
            {
                return type;
            }

            var number = Number(row, "type");
            // A missing or null type column gives 0, which is used only if 0 is a defined member;
            // any other unknown value becomes Task.
            return Enum.IsDefined(typeof(BPMNElementType), number) ? (BPMNElementType)number : BPMNElementType.Task;
        }

        /// <summary>
        /// These hold the caption text plus its offset and size; ReadXpdl reads the same five names
        /// back into TitleContent, TitlePosition and TitleSize.
        /// </summary>
        private static XElement LabelAttributes(DataRow row)
        {
            return new XElement(m_xpdl + "ExtendedAttributes",
                ExtendedAttribute("lbl_title", Text(row, "lbl_title")),
                ExtendedAttribute("lbl_dxpos", Number(row, "lbl_dxpos")),
                ExtendedAttribute("lbl_dypos", Number(row, "lbl_dypos")),
                ExtendedAttribute("lbl_dwidth", Number(row, "lbl_dwidth")),
                ExtendedAttribute("lbl_dheight", Number(row, "lbl_dheight")));
        }

        private static XElement ExtendedAttribute(string name, object value)
        {
            // Invariant culture keeps numbers in a form that ReadInt parses back with the same
            // culture.
            return new XElement(m_xpdl + "ExtendedAttribute", new XAttribute("Name", name), new XAttribute("Value", Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        private static XElement Coordinates(int x, int y)
        {
            return new XElement(m_xpdl + "Coordinates", new XAttribute("XCoordinate", x), new XAttribute("YCoordinate", y));
        }

        private static string Text(DataRow row, string column)
        {
            // A missing column gives an empty string, and so does DBNull, since Convert.ToString
            // turns it into String.Empty.
            return row.Table.Columns.Contains(column) ? Convert.ToString(row[column]) : string.Empty;
        }

        private static int Number(DataRow row, string column)
        {
            // A missing column or DBNull gives 0. Other values are converted to double and rounded
            // to the nearest even integer on ties: 12.5 gives 12, 13.5 gives 14, and 12.6 gives
            // 13.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                ? (int)Math.Round(Convert.ToDouble(row[column], CultureInfo.InvariantCulture))
                : 0;
        }

        private static void ReadXpdl(BPMNRoute route, string file)
        {
            // Only the first WorkflowProcess found anywhere in the document is read; any further
            // processes in the package are ignored.
            var process = XDocument.Load(file).Descendants().FirstOrDefault(element => element.Name.LocalName == "WorkflowProcess")
                          ?? throw new InvalidDataException("в файле нет процесса (WorkflowProcess)");

            // RouterInfo is created only when it is null, so an existing info object and its
            // connection table are kept and updated.
            var info = route.RouterInfo ??= new BPMNRouteInfo();
            var processAttributes = ReadExtendedAttributes(process);
            info.ID = (string)process.Attribute("Id");
            info.Name = (string)process.Attribute("Name");
            // An empty sname is stored as null rather than as an empty string.
            info.SName = processAttributes.TryGetValue("sname", out var sname) && sname.Length > 0 ? sname : null;
            // The scale must parse as a positive integer, otherwise 100 is used; for example, "0",
            // "abc" and "1.5" all give 100.
            info.Scale = processAttributes.TryGetValue("scale", out var scale) && int.TryParse(scale, out var scaleValue) && scaleValue > 0 ? scaleValue : 100;

            // The element list is replaced, not appended to, so a read into an existing route
            // discards its previous elements.
            route.Elements.Clear();
            foreach (var activity in Children(Child(process, "Activities"), "Activity"))
            {
                // Only the first NodeGraphicsInfo is used. Without one, every Child call returns
                // null, and the position and size become zero.
                var graphics = Children(Child(activity, "NodeGraphicsInfos"), "NodeGraphicsInfo").FirstOrDefault();
                var attributes = ReadExtendedAttributes(activity);
                route.Elements.Add(new BPMNElement
                {
                    Code = (string)activity.Attribute("Id"),
                    Title = (string)activity.Attribute("Name"),
                    Note = (string)Child(activity, "Description"),
                    BPMNElementType = ReadElementType(activity),
                    Position = ReadPoint(Child(graphics, "Coordinates")),
                    Size = new Size(ReadInt(graphics?.Attribute("Width")?.Value), ReadInt(graphics?.Attribute("Height")?.Value)),
                    TitleContent = attributes.GetValueOrDefault("lbl_title"),
                    TitleSize = new Size(ReadInt(attributes.GetValueOrDefault("lbl_dwidth")), ReadInt(attributes.GetValueOrDefault("lbl_dheight"))),
                    TitlePosition = new Point(ReadInt(attributes.GetValueOrDefault("lbl_dxpos")), ReadInt(attributes.GetValueOrDefault("lbl_dypos")))
                });
            }

            var connections = info.StructStateConnTable;
            // Columns are added only to a table that has none, so repeated imports into the same
            // info append their rows to one table. A null table means transitions are not recorded
            // there.
            if (connections != null && connections.Columns.Count == 0)
            {
                connections.Columns.Add("file", typeof(string));
                connections.Columns.Add("objlink_code", typeof(string));
                connections.Columns.Add("objcode_from", typeof(string));
                connections.Columns.Add("objcode_to", typeof(string));
            }

            route.Connections.Clear();
            foreach (var transition in Children(Child(process, "Transitions"), "Transition"))
            {
                var attributes = ReadExtendedAttributes(transition);
                var connection = new BPMNConnection
                {
                    Code = (string)transition.Attribute("Id"),
                    Title = (string)transition.Attribute("Name"),
                    Note = (string)Child(transition, "Description"),
                    Source = (string)transition.Attribute("From"),
                    Recip = (string)transition.Attribute("To"),
                    ConnectPoint = new Point(ReadInt(attributes.GetValueOrDefault("out_point")), ReadInt(attributes.GetValueOrDefault("in_point"))),
                    LinePoints = Children(Children(Child(transition, "ConnectorGraphicsInfos"), "ConnectorGraphicsInfo").FirstOrDefault(), "Coordinates")
                        .Select(ReadPoint).ToList(),
                    TitleContent = attributes.GetValueOrDefault("lbl_title"),
                    TitleSize = new Size(ReadInt(attributes.GetValueOrDefault("lbl_dwidth")), ReadInt(attributes.GetValueOrDefault("lbl_dheight"))),
                    TitlePosition = new Point(ReadInt(attributes.GetValueOrDefault("lbl_dxpos")), ReadInt(attributes.GetValueOrDefault("lbl_dypos")))
                };
                route.Connections.Add(connection);
                // Each transition also records its file name, so the shared table can tell apart
                // connections that came from different files.
                connections?.Rows.Add(Path.GetFileName(file), connection.Code, connection.Source, connection.Recip);
            }
        }

        private static BPMNElementType ReadElementType(XElement activity)
        {
            // The first child of an Event element decides the event kind; any other name, or no
            // Event element, falls through to the checks below.
            var eventKind = Child(activity, "Event")?.Elements().FirstOrDefault()?.Name.LocalName;
            switch (eventKind)
            {
                case "StartEvent":
                    return BPMNElementType.StartEvent;
                case "EndEvent":
                    return BPMNElementType.EndEvent;
                case "IntermediateEvent":
                    return BPMNElementType.IntermediateEvent;
            }

            if (Child(activity, "Route") != null)
            {
                return BPMNElementType.Gateway;
            }

            // SubFlow under Implementation is accepted as a subprocess too, although the writer
            // only emits BlockActivity.
            return Child(activity, "BlockActivity") != null || Child(Child(activity, "Implementation"), "SubFlow") != null
                ? BPMNElementType.SubProcess
                : BPMNElementType.Task;
        }

        private static Dictionary<string, string> ReadExtendedAttributes(XElement element)
        {
            // Attributes without a Name are skipped. For duplicate names the first one wins, and
            // its Value attribute is used, or its element text when that attribute is absent.
            return Children(Child(element, "ExtendedAttributes"), "ExtendedAttribute")
                .Where(attribute => attribute.Attribute("Name") != null)
                .GroupBy(attribute => (string)attribute.Attribute("Name"))
                .ToDictionary(group => group.Key, group => (string)group.First().Attribute("Value") ?? group.First().Value);
        }

        private static XElement Child(XElement element, string localName)
        {
            // A null element gives null instead of throwing, so chained Child calls on missing
            // parts simply end in null.
            return element?.Elements().FirstOrDefault(child => child.Name.LocalName == localName);
        }

        private static IEnumerable<XElement> Children(XElement element, string localName)
        {
            // A null element gives an empty sequence, so loops over missing sections run zero
            // times.
            return element?.Elements().Where(child => child.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();
        }

        private static Point ReadPoint(XElement coordinates)
        {
            // A missing Coordinates element or attribute gives 0 for that axis.
            return new Point(ReadInt(coordinates?.Attribute("XCoordinate")?.Value), ReadInt(coordinates?.Attribute("YCoordinate")?.Value));
        }

        private static int ReadInt(string value)
        {
            // Values are parsed as floating point in invariant culture and rounded; for example,
            // "10.6" gives 11 and "1e2" gives 100. Null or unparsable text gives 0.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? (int)Math.Round(number) : 0;
        }

        #endregion
    }
}
