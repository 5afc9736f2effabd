/*
 * Reads and writes business-process routes stored across the bpms_* tables, working with ADO.NET
 * DataSets. Loading opens one connection and fills one DataTable per database table, named after
 * it, through QueryAsync. LoadOutcomeAsync then adds a header row for a new route or relabels a
 * copy. Saving runs in one transaction: SaveRouteAsync reads the bpms column types from
 * information_schema, inserts the header to get the new link, then inserts every other row with
 * router set to that link. CloneAsync is built on load plus save; the other public methods are
 * standalone queries or schedule formatting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Exceptions;
using Allabex.Core.Licensing;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Маршруты бизнес-процессов в таблицах bpms_*: загрузка в редактор, копирование, сохранение
    /// загруженных маршрутов, палитра объектов, маршруты виджетов и лицензионный ключ модуля.
    /// Маршрут — набор таблиц: bpms_router (заголовок, одна строка) и таблицы его объектов и связей,
    /// в которых столбец router — идентификатор маршрута.
    /// </summary>
    public class BPMNAdapter : DocumentEditAdapter
    {
        /// <summary>
        /// Таблица заголовка маршрута.
        /// </summary>
        public const string RouterTable = "bpms_router";

        /// <summary>
        /// Режим открытия копии маршрута.
        /// </summary>
        private const string CopyMode = "copy";

        /// <summary>
        /// Идентификатор, который получает копия маршрута до сохранения.
        /// </summary>
        private const int CopyLink = -1000;

        /// <summary>
        /// Таблицы маршрута (кроме заголовка) в порядке загрузки и сохранения, с порядком строк.
        /// </summary>
        private static readonly (string Table, string OrderBy)[] m_routeTables =
        {
            ("bpms_object", "orders, obj_code"),
            ("bpms_object_link", "objlink_code"),
            ("bpms_object_link_detail", "objlink_code, orders"),
            ("bpms_t_object_executer", "obj_code, orders"),
            ("bpms_object_link_cond", "objcode_from, objcode_to, step_status"),
            ("bpms_object_status_out", "obj_code, orders"),
            ("bpms_object_action_out", "obj_code, orders"),
            ("bpms_object_action_rule_out", "obj_code, orders"),
            ("bpms_object_timer", "obj_code"),
            ("bpms_object_timer_action", "obj_code"),
            ("bpms_object_status_out_conf", "obj_code"),
            ("bpms_t_object_events", "obj_code, orders")
        };

        /// <summary>
        /// Таблицы маршрута виджета.
        /// </summary>
        private static readonly string[] m_widgetTables = { "bpms_wdt_object", "bpms_wdt_object_link", "bpms_wdt_object_link_detail" };

        /// <summary>
        /// Столбцы, значения которых база присваивает сама при сохранении.
        /// </summary>
        private static readonly string[] m_generatedColumns = { "link", "router" };

        #region Лицензия

        /// <summary>
        /// Лицензионный ключ модуля BPMN: читается из bpms_license_key и подтверждается службой
        /// лицензирования для базы данных вызова.
        /// </summary>
        /// <returns>Результат с <see cref="BPMNObject.Error"/>, если ключа нет или он не подтверждён.</returns>
        public async Task<BPMNObject> GetKeyAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // The key query runs with arguments built from just the call's connection settings and
            // licensing mode; the SQL itself takes no parameters. Only the most recently loaded
            // non-empty key is read.
            var keyArgs = new CommandArguments(args.ConnectionSettings, args.LicensingMode);
            var key = Convert.ToString(await DataProvider.ExecuteScalarAsync(keyArgs, CommandType.Text,
                "SELECT key_value FROM dbo.bpms_license_key WHERE coalesce(key_value, '') <> '' ORDER BY loaded_at DESC LIMIT 1",
                cancellationToken));

            // A missing key is reported through the result's Error field rather than an exception,
            // so callers must check Error.
            if (string.IsNullOrWhiteSpace(key))
            {
                return new BPMNObject { Error = "Модуль BPMN не лицензирован: лицензионный ключ не найден." };
            }

            try
            {
                // Verification always uses LicensingMode.Http, whatever mode the call carries.
                // Only LicenseException is turned into an Error result; any other exception
                // propagates.
                await LicenseVerifier.VerifyAsync(new CommandArguments(args.ConnectionSettings, LicensingMode.Http), cancellationToken);
            }
            catch (LicenseException ex)
            {
                return new BPMNObject { Error = "Лицензионный ключ модуля BPMN не подтверждён: " + ex.Message };
            }

            // A result with no Error set means the module is licensed.
            return new BPMNObject();
        }

        #endregion

        #region Палитра

        /// <summary>
        /// Типы объектов палитры редактора для объекта маршрутов: свои типы объекта, а если их нет —
        /// общие. Аргументы: код объекта, только действующие типы.
        /// </summary>
        public async Task<BPMNObject> GetObjTypeAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Missing arguments read as null through GetArgument. A null object code is sent as an
            // empty string and a missing flag counts as false.
            var objCode = Convert.ToString(GetArgument(args, 0));
            var onlyActive = Convert.ToBoolean(GetArgument(args, 1) ?? false);

            var queryArgs = Copy(args, objCode ?? string.Empty, onlyActive);
            // The WHERE returns the object's own types when at least one exists for that code;
            // otherwise it returns the shared types whose obj_code is null. For example, a code
            // with no own rows gets the shared palette. With $2 false the second condition holds
            // for every row, so inactive types are included.
            var data = await DataProvider.GetDataSetAsync(queryArgs, CommandType.Text,
                @"SELECT obj_type_code, obj_type_name, type, orders, is_active
                    FROM dbo.bpms_object_type t
                   WHERE (t.obj_code = $1 OR (t.obj_code IS NULL AND NOT EXISTS (SELECT 1 FROM dbo.bpms_object_type o WHERE o.obj_code = $1)))
                     AND (NOT $2 OR t.is_active = 1)
                   ORDER BY orders, obj_type_code",
                cancellationToken);
            // The table is renamed so the editor can find it by name rather than by position.
            data.Tables[0].TableName = "bpms_object_type";
            return new BPMNObject { Data = data };
        }

        #endregion

        #region Маршрут

        /// <summary>
        /// Маршрут для редактора: для маршрута бизнес-процесса — таблицы bpms_router и его объектов и
        /// связей; новый маршрут (отрицательный идентификатор) — пустые таблицы и строка заголовка с
        /// этим идентификатором. Для маршрута виджета — таблицы bpms_wdt_* (новому маршруту строку
        /// заголовка добавляет вызывающий). В режиме "copy" заголовок маршрута получает идентификатор
        /// несохранённой копии (-1000).
        /// </summary>
        public override async Task<DocumentEditOutcome> LoadOutcomeAsync(CommandArguments args, DocumentEditIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            // The link must be an integer; non-numeric text becomes a user-facing SoftException.
            if (!int.TryParse(identifier.Link, out var link))
            {
                throw new SoftException($"Неверный идентификатор маршрута: {identifier.Link}.");
            }

            // Only a BPMNIdentifier in WidgetRouter mode loads widget tables. Any other
            // identifier, including a plain DocumentEditIdentifier, loads a business-process
            // route.
            var isWidget = identifier is BPMNIdentifier bpmnIdentifier && bpmnIdentifier.BPMNMode == BPMNMode.WidgetRouter;
            var data = isWidget
                ? await LoadWidgetRouteAsync(args, link, cancellationToken)
                : await LoadRouteAsync(args, link, cancellationToken);

            // For a new business-process route, the header table comes from the same SELECT *, so
            // it already has the database columns. Each column assigned below must exist in
            // bpms_router or the assignment throws. A fresh guid is generated because schedules
            // are tied to a route through its guid.
            if (!isWidget && link < 0)
            {
                var head = data.Tables[RouterTable];
                var row = head.NewRow();
                row["link"] = link;
                row["guid"] = Guid.NewGuid().ToString();
                row["router_code"] = string.Empty;
                row["router_name"] = string.Empty;
                row["scale"] = 100;
                row["is_template"] = 0;
                row["start_new_doc"] = 0;
                row["router_repeat"] = 0;
                head.Rows.Add(row);
            }

            // Copy mode works on whichever header was loaded or just added. If there is none, as
            // for a new widget route whose header the caller adds, neither the table nor the
            // returned Link changes.
            if (identifier.FilterData?.CMode == CopyMode)
            {
                var head = data.Tables[isWidget ? "bpms_wdt_router" : RouterTable];
                if (head.Rows.Count > 0)
                {
                    // Both the header row and the returned Link get CopyLink, so the editor and
                    // the data agree on the identifier of the unsaved copy.
                    head.Rows[0]["link"] = CopyLink;
                    link = CopyLink;
                }
            }

            return new DocumentEditOutcome { Data = data, Link = link.ToString() };
        }

        /// <summary>
        /// Эталонный маршрут (модель). Аргументы: код объекта модели, идентификатор маршрута.
        /// </summary>
        /// <returns>null, если маршрута нет.</returns>
        public async Task<DocumentEditOutcome> GetModelAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // An empty header table means there is no such route, and null is returned instead of
            // a set of empty tables.
            var link = ToLink(GetArgument(args, 1));
            var data = await LoadRouteAsync(args, link, cancellationToken);
            if (data.Tables[RouterTable].Rows.Count == 0)
            {
                return null;
            }

            return new DocumentEditOutcome { Data = data, Link = link.ToString() };
        }

        /// <summary>
        /// Копирует маршрут под новым кодом. Аргументы: код нового маршрута, идентификатор копируемого
        /// маршрута, отладочный режим.
        /// </summary>
        /// <returns>Результат с идентификатором нового маршрута в <see cref="QueryResult.Result"/>.</returns>
        public async Task<QueryResult> CloneAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var code = Convert.ToString(GetArgument(args, 0));
            var link = ToLink(GetArgument(args, 1));
            // The code is checked after the link is parsed, so a bad link is reported first.
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new SoftException("Не указан код нового маршрута.");
            }

            // The source route is loaded in full, schedules included, and then saved back as a new
            // route.
            var data = await LoadRouteAsync(args, link, cancellationToken);
            var head = data.Tables[RouterTable];
            if (head.Rows.Count == 0)
            {
                throw new SoftException($"Маршрут {link} не найден.");
            }

            // A new guid is needed because schedules point at their route through its guid. The
            // loop re-points every loaded schedule row to it, so the copy gets its own schedules
            // and the source keeps its own. SaveRouteAsync then treats this guid as the header's
            // own and keeps it.
            head.Rows[0]["router_code"] = code;
            head.Rows[0]["guid"] = Guid.NewGuid().ToString();
            foreach (DataRow schedule in data.Tables["bpms_schedules"].Rows)
            {
                schedule["bpms_object"] = head.Rows[0]["guid"];
            }

            // SaveRouteAsync inserts every row as new, with link and router assigned by the
            // database. The result carries the new link.
            var newLink = await SaveRouteAsync(args, data, cancellationToken);
            return new QueryResult(newLink, $"Маршрут {code} создан копированием маршрута {link}.");
        }

        /// <summary>
        /// Состояние подпроцесса: заголовок маршрута и его объекты. Аргумент: идентификатор маршрута.
        /// </summary>
        public RelationalOutcome GetStateSubProcess(CommandArguments args)
        {
            // Runs synchronously, blocking on each async query in turn.
            var link = ToLink(GetArgument(args, 0));
            var data = new DataSet();
            foreach (var (table, sql) in new[]
                     {
                         (RouterTable, "SELECT link, guid, router_code, router_name, is_template FROM dbo.bpms_router WHERE link = $1"),
                         ("bpms_object", "SELECT obj_code, obj_name, type, obj_type_code, subrouter, subrouter_code, subrouter_name FROM dbo.bpms_object WHERE router = $1 ORDER BY orders, obj_code")
                     })
            {
                // Each query's first table is detached from the DataSet the provider returned,
                // since a table can belong to only one DataSet. It is then renamed so callers can
                // find it by name.
                var result = DataProvider.GetDataSetAsync(Copy(args, link), CommandType.Text, sql).GetAwaiter().GetResult().Tables[0];
                result.DataSet.Tables.Remove(result);
                result.TableName = table;
                data.Tables.Add(result);
            }

            return new RelationalOutcome(data);
        }

        /// <summary>
        /// Текст расписания: первая строка таблицы bpms_schedules переданного набора (поля расписания
        /// в формате заданий SQL Server Agent). Аргумент: набор строк с этой таблицей.
        /// </summary>
        /// <returns>Текст расписания; пусто, если расписания нет.</returns>
        public Task<string> GetScheduleTextAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Argument 0 may be any IRelationalOutcome. The bpms_schedules table is preferred,
            // otherwise the set's first table is used; a missing or empty table gives an empty
            // string.
            var outcome = GetArgument(args, 0) as IRelationalOutcome;
            var table = outcome?.Data?.Tables["bpms_schedules"] ?? (outcome?.Data?.Tables.Count > 0 ? outcome.Data.Tables[0] : null);
            if (table == null || table.Rows.Count == 0)
            {
                return Task.FromResult(string.Empty);
            }

            // Only the first schedule row is formatted. Nothing is awaited, so a completed task is
            // returned.
            return Task.FromResult(FormatSchedule(table.Rows[0]));
        }

        /// <summary>
        /// Добавляет в маршрут виджета объекты и связи маршрута бизнес-процесса со сдвигом по вертикали.
        /// Аргументы: идентификатор маршрута виджета, идентификатор маршрута, сдвиг по Y.
        /// </summary>
        /// <returns>Результат с числом добавленных объектов в <see cref="QueryResult.Result"/>.</returns>
        public async Task<QueryResult> AddRouteToWidgetAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var widgetLink = ToLink(GetArgument(args, 0));
            var routeLink = ToLink(GetArgument(args, 1));
            // The shift is parsed with ToLink, so a non-integer shift fails with the
            // route-identifier message. A missing shift counts as 0.
            var deltaY = ToLink(GetArgument(args, 2) ?? 0);

            var dataAccess = DataProvider.ResolveDataAccess(args);
            // All lookups and inserts share one connection and transaction. If any step throws
            // before the commit, disposing the uncommitted transaction rolls the inserts back.
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                // Widget objects are keyed by coalesce(router, link) of the widget header, the
                // same key LoadWidgetRouteAsync joins on. Inserts therefore land in the route that
                // the widget header points to.
                var widgetRouter = await ScalarAsync(dataAccess, connection, transaction,
                    "SELECT coalesce(router, link) FROM dbo.bpms_wdt_router WHERE link = $1", new object[] { widgetLink }, cancellationToken);
                if (widgetRouter == null)
                {
                    throw new SoftException($"Маршрут виджета {widgetLink} не найден.");
                }

                // The route guid is stored as bpms_object on each copied widget object, tying it
                // back to the source route.
                var routeGuid = await ScalarAsync(dataAccess, connection, transaction,
                    "SELECT guid FROM dbo.bpms_router WHERE link = $1", new object[] { routeLink }, cancellationToken);
                if (routeGuid == null)
                {
                    throw new SoftException($"Маршрут {routeLink} не найден.");
                }

                // Positional parameters are $1 widget router, $2 source route link, $3 Y shift and
                // $4 route guid. The link and link-detail inserts reference only $1 to $3, so they
                // get the first three values.
                var parameters = new object[] { Convert.ToInt32(widgetRouter), routeLink, deltaY, Convert.ToString(routeGuid) };
                var linkParameters = parameters.Take(3).ToArray();
                // Y coordinates of shapes and labels are shifted while X is left as is; for
                // example, dYPos 120 with a shift of 300 becomes 420. The returned count comes
                // from this insert alone, so links and bend points are not counted.
                var added = await ExecuteAsync(dataAccess, connection, transaction,
                    @"INSERT INTO dbo.bpms_wdt_object (bpms_object, obj_code, obj_name, router, obj_type_code, note, dxpos, dypos, dwidth, dheight,
                                                       lbl_title, lbl_dxpos, lbl_dypos, lbl_dwidth, lbl_dheight, orders)
                      SELECT $4, obj_code, obj_name, $1, obj_type_code, note, ""dXPos"", ""dYPos"" + $3, ""dWidth"", ""dHeight"",
                             lbl_title, lbl_dxpos, lbl_dypos + $3, lbl_dwidth, lbl_dheight, orders
                        FROM dbo.bpms_object WHERE router = $2", parameters, cancellationToken);
                await ExecuteAsync(dataAccess, connection, transaction,
                    @"INSERT INTO dbo.bpms_wdt_object_link (router, objlink_code, objlink_name, note, objcode_from, objcode_to,
                                                            ""dXPos_from"", ""dYPos_from"", ""dXPos_to"", ""dYPos_to"", in_point, out_point,
                                                            lbl_title, lbl_dxpos, lbl_dypos, lbl_dwidth, lbl_dheight)
                      SELECT $1, objlink_code, objlink_name, note, objcode_from, objcode_to,
                             ""dXPos_from"", ""dYPos_from"" + $3, ""dXPos_to"", ""dYPos_to"" + $3, in_point, out_point,
                             lbl_title, lbl_dxpos, lbl_dypos + $3, lbl_dwidth, lbl_dheight
                        FROM dbo.bpms_object_link WHERE router = $2", linkParameters, cancellationToken);
                // Link bend points are shifted by the same amount, so they stay aligned with the
                // moved objects.
                await ExecuteAsync(dataAccess, connection, transaction,
                    @"INSERT INTO dbo.bpms_wdt_object_link_detail (router, objlink_code, ""dXPos"", ""dYPos"", orders, fix_draw)
                      SELECT $1, objlink_code, ""dXPos"", ""dYPos"" + $3, orders, fix_draw
                        FROM dbo.bpms_object_link_detail WHERE router = $2", linkParameters, cancellationToken);

                await transaction.CommitAsync(cancellationToken);
                return new QueryResult(added, $"В маршрут виджета добавлено объектов: {added}.");
            }
        }

        /// <summary>
        /// Таблицы маршрута: bpms_router и таблицы его объектов и связей (пустые, если маршрута нет).
        /// </summary>
        public async Task<DataSet> LoadRouteAsync(CommandArguments args, int link, CancellationToken cancellationToken = default)
        {
            // Every query uses the same open connection with no transaction. Each table is named
            // after its database table, and SaveRouteAsync and CloneAsync rely on those names to
            // find them.
            var dataAccess = DataProvider.ResolveDataAccess(args);
            var data = new DataSet();
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            {
                data.Tables.Add(await QueryAsync(dataAccess, connection, RouterTable,
                    "SELECT * FROM dbo.bpms_router WHERE link = $1", link, cancellationToken));
                // Objects and links are selected by router = link, in the order of m_routeTables.
                // An unknown link yields tables with columns but no rows.
                foreach (var (table, orderBy) in m_routeTables)
                {
                    data.Tables.Add(await QueryAsync(dataAccess, connection, table,
                        $"SELECT * FROM dbo.{table} WHERE router = $1 ORDER BY {orderBy}", link, cancellationToken));
                }

                // Schedules have no router column here. They are reached by matching the header's
                // guid against bpms_schedules.bpms_object.
                data.Tables.Add(await QueryAsync(dataAccess, connection, "bpms_schedules",
                    "SELECT s.* FROM dbo.bpms_schedules s JOIN dbo.bpms_router r ON r.guid = s.bpms_object WHERE r.link = $1 ORDER BY s.link", link, cancellationToken));
            }

            return data;
        }

        /// <summary>
        /// Сохраняет маршрут как новый: строку bpms_router (идентификатор присваивает база) и строки
        /// остальных таблиц набора с этим идентификатором в router. Переносятся столбцы, которые есть
        /// и в наборе, и в таблице базы; значения приводятся к типам столбцов базы.
        /// </summary>
        /// <returns>Идентификатор нового маршрута.</returns>
        public async Task<int> SaveRouteAsync(CommandArguments args, DataSet data, CancellationToken cancellationToken = default)
        {
            // The DataTableCollection string indexer returns null for an absent table. So a null
            // set, a set without bpms_router and an empty header all end in this exception.
            var head = data?.Tables[RouterTable];
            if (head == null || head.Rows.Count == 0)
            {
                throw new SoftException("В наборе нет заголовка маршрута (bpms_router).");
            }

            var headRow = head.Rows[0];
            var oldGuid = Convert.ToString(headRow["guid"]);
            // An existing guid is kept; a blank one is replaced, so the inserted header always has
            // a guid.
            var guid = string.IsNullOrWhiteSpace(oldGuid) ? Guid.NewGuid().ToString() : oldGuid;

            var dataAccess = DataProvider.ResolveDataAccess(args);
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                // Column names and types are read once, inside the transaction, and reused for
                // every insert. Every table being saved must appear in this map, or the lookup by
                // table name throws.
                var columns = await GetTableColumnsAsync(dataAccess, connection, transaction, cancellationToken);

                // link is left out of the insert as a generated column and read back through
                // RETURNING. guid is forced to the value chosen above.
                var link = Convert.ToInt32(await InsertRowAsync(dataAccess, connection, transaction, RouterTable, columns[RouterTable], headRow,
                    new Dictionary<string, object> { ["guid"] = guid }, "link", cancellationToken));

                foreach (var (table, _) in m_routeTables)
                {
                    var source = data.Tables[table];
                    if (source == null)
                    {
                        continue;
                    }

                    // Deleted rows are skipped because their current values cannot be read. Rows
                    // in every other state, including Unchanged rows from a load, are inserted as
                    // new rows.
                    foreach (DataRow row in source.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }

                        // router is forced to the new link, replacing the route the row came from.
                        await InsertRowAsync(dataAccess, connection, transaction, table, columns[table], row,
                            new Dictionary<string, object> { ["router"] = link }, null, cancellationToken);
                    }
                }

                var schedules = data.Tables["bpms_schedules"];
                if (schedules != null)
                {
                    foreach (DataRow row in schedules.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }

                        // A schedule that pointed at the header's old guid follows the header; one
                        // pointing elsewhere keeps its owner. When the old guid was not blank, old
                        // and new are equal and every owner passes through unchanged.
                        var owner = Convert.ToString(row["bpms_object"]);
                        await InsertRowAsync(dataAccess, connection, transaction, "bpms_schedules", columns["bpms_schedules"], row,
                            new Dictionary<string, object> { ["bpms_object"] = owner == oldGuid ? guid : owner }, null, cancellationToken);
                    }
                }

                // The commit comes only after every table is inserted, so a failure on any row
                // leaves nothing saved.
                await transaction.CommitAsync(cancellationToken);
                return link;
            }
        }

        private static async Task<DataSet> LoadWidgetRouteAsync(CommandArguments args, int link, CancellationToken cancellationToken)
        {
            var dataAccess = DataProvider.ResolveDataAccess(args);
            var data = new DataSet();
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            {
                // The header is selected by its own link, but the object tables are joined on
                // coalesce(router, link). A widget header with router set therefore shows the
                // objects stored under that router.
                data.Tables.Add(await QueryAsync(dataAccess, connection, "bpms_wdt_router",
                    "SELECT * FROM dbo.bpms_wdt_router WHERE link = $1", link, cancellationToken));
                foreach (var table in m_widgetTables)
                {
                    data.Tables.Add(await QueryAsync(dataAccess, connection, table,
                        $"SELECT t.* FROM dbo.{table} t JOIN dbo.bpms_wdt_router r ON coalesce(r.router, r.link) = t.router WHERE r.link = $1 ORDER BY 1", link, cancellationToken));
                }
            }

            return data;
        }

        #endregion

        #region Расписание

        /// <summary>
        /// The index is the bit position in the weekly freq_interval mask, with Sunday at bit 0.
        /// </summary>
        private static readonly string[] m_dayNames = { "воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота" };

        /// <summary>
        /// Текст расписания по полям freq_* и active_* (freq_type: 1 — однократно, 4 — ежедневно,
        /// 8 — еженедельно, 16 — ежемесячно; даты — yyyyMMdd, время — HHmmss).
        /// </summary>
        private static string FormatSchedule(DataRow row)
        {
            // Absent columns and NULLs read as 0. The switches below treat 0 as the default case
            // or as "not set".
            int Get(string column) => row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToInt32(row[column]) : 0;

            var text = new StringBuilder();
            // The interval is at least 1, so a zero or missing freq_interval reads as every day,
            // or as the 1st of the month.
            var interval = Math.Max(Get("freq_interval"), 1);
            switch (Get("freq_type"))
            {
                case 1:
                    text.Append("Однократно");
                    break;
                case 4:
                    text.Append(interval == 1 ? "Ежедневно" : $"Каждые {interval} дн.");
                    break;
                case 8:
                    // For weekly schedules freq_interval is a bit mask of days; for example, 34
                    // has bits 1 and 5 set, giving понедельник, пятница. The raw value is used
                    // here, not the clamped interval.
                    var days = Enumerable.Range(0, 7).Where(day => (Get("freq_interval") & (1 << day)) != 0).Select(day => m_dayNames[day]).ToList();
                    var weeks = Math.Max(Get("freq_recurrence_factor"), 1);
                    text.Append(weeks == 1 ? "Еженедельно" : $"Каждые {weeks} нед.");
                    if (days.Count > 0)
                    {
                        text.Append(": ").Append(string.Join(", ", days));
                    }

                    break;
                case 16:
                    var months = Math.Max(Get("freq_recurrence_factor"), 1);
                    // For monthly schedules the clamped freq_interval is the day of the month.
                    text.Append(months == 1 ? "Ежемесячно" : $"Каждые {months} мес.").Append($", {interval}-го числа");
                    break;
                default:
                    text.Append("Расписание");
                    break;
            }

            // Sub-day repeats are type 4 for minutes and 8 for hours, each only with a positive
            // interval. Anything else prints the single start time.
            var subdayInterval = Get("freq_subday_interval");
            switch (Get("freq_subday_type"))
            {
                case 4 when subdayInterval > 0:
                    text.Append($", каждые {subdayInterval} мин.");
                    break;
                case 8 when subdayInterval > 0:
                    text.Append($", каждые {subdayInterval} ч.");
                    break;
                default:
                    text.Append(", в ").Append(FormatTime(Get("active_start_time")));
                    break;
            }

            // A date of 0 is omitted. End dates of 99991231 or above are treated as open-ended and
            // not printed.
            var startDate = Get("active_start_date");
            if (startDate > 0)
            {
                text.Append(", начиная с ").Append(FormatDate(startDate));
            }

            var endDate = Get("active_end_date");
            if (endDate > 0 && endDate < 99991231)
            {
                text.Append(", по ").Append(FormatDate(endDate));
            }

            return text.ToString();
        }

        /// <summary>
        /// HHmmss is split by integer division: 93000 gives 9, 30 and 0, printed as "09:30:00".
        /// </summary>
        private static string FormatTime(int time) => $"{time / 10000:00}:{time / 100 % 100:00}:{time % 100:00}";

        /// <summary>
        /// Turns yyyyMMdd into dd.MM.yyyy: day is date % 100, month is date / 100 % 100, and year
        /// is date / 10000.
        /// </summary>
        private static string FormatDate(int date) => $"{date % 100:00}.{date / 100 % 100:00}.{date / 10000:0000}";

        #endregion

        #region Доступ к базе

        private static object GetArgument(CommandArguments args, int index)
        {
            // A null argument list, or an index past its end, gives null rather than an exception.
            return args.Arguments != null && args.Arguments.Length > index ? args.Arguments[index] : null;
        }

        private static int ToLink(object value)
        {
            // The value is parsed through its string form, so 42 and "42" both work. Null or any
            // non-integer text throws SoftException.
            if (value == null || !int.TryParse(Convert.ToString(value), out var link))
            {
                throw new SoftException($"Неверный идентификатор маршрута: {value}.");
            }

            return link;
        }

        private static CommandArguments Copy(CommandArguments args, params object[] arguments)
        {
            return AdapterSql.With(args, arguments);
        }

        private static async Task<DataTable> QueryAsync(IDataAccess dataAccess, DbConnection connection, string tableName, string sql, int link, CancellationToken cancellationToken)
        {
            // The table is built by hand from the reader, with columns typed by the reader's field
            // types; the command runs with no transaction. Reusing the values buffer works because
            // Rows.Add copies the values into each new row.
            await using (var command = dataAccess.CreateCommand(connection, null, CommandType.Text, sql, new object[] { link }))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                var table = new DataTable(tableName);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }

                var values = new object[reader.FieldCount];
                while (await reader.ReadAsync(cancellationToken))
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }

                // AcceptChanges leaves every row Unchanged, so loaded rows start with no pending
                // edits.
                table.AcceptChanges();
                return table;
            }
        }

        private static async Task<object> ScalarAsync(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, string sql, object[] parameters, CancellationToken cancellationToken)
        {
            await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text, sql, parameters))
            {
                var result = await command.ExecuteScalarAsync(cancellationToken);
                // DBNull is turned into null, so callers test a single value for both "no row" and
                // "NULL".
                return result is DBNull ? null : result;
            }
        }

        private static async Task<int> ExecuteAsync(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, string sql, object[] parameters, CancellationToken cancellationToken)
        {
            await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text, sql, parameters))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Столбцы таблиц bpms_* в базе: имя таблицы → (имя столбца → тип).
        /// </summary>
        private static async Task<Dictionary<string, Dictionary<string, string>>> GetTableColumnsAsync(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            // Only dbo tables whose names start with bpms are mapped. Column names compare
            // case-sensitively, matching the names as PostgreSQL stores them.
            await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text,
                             "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = 'dbo' AND table_name LIKE 'bpms%'", null))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    var table = reader.GetString(0);
                    if (!result.TryGetValue(table, out var columns))
                    {
                        result[table] = columns = new Dictionary<string, string>(StringComparer.Ordinal);
                    }

                    // Types are information_schema data_type names such as integer, text or
                    // character varying, and InsertRowAsync uses them verbatim in CAST.
                    columns[reader.GetString(1)] = reader.GetString(2);
                }
            }

            return result;
        }

        /// <summary>
        /// Вставляет строку набора: столбцы, которые есть в таблице базы, кроме присваиваемых базой;
        /// <paramref name="values"/> задают или заменяют значения.
        /// </summary>
        private static async Task<object> InsertRowAsync(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, string table,
            Dictionary<string, string> dbColumns, DataRow row, Dictionary<string, object> values, string returning, CancellationToken cancellationToken)
        {
            var names = new List<string>();
            var parameters = new List<object>();
            var expressions = new List<string>();

            // Placeholders are numbered by the parameter count after each addition, giving $1, $2
            // and so on, and each one is cast to the column's database type. For example, obj_code
            // (text) followed by router (integer) gives CAST($1 AS text), CAST($2 AS integer).
            void Add(string column, object value)
            {
                // Names are quoted so mixed-case columns such as dXPos keep their case.
                names.Add("\"" + column + "\"");
                parameters.Add(value == DBNull.Value ? null : value);
                expressions.Add($"CAST(${parameters.Count} AS {dbColumns[column]})");
            }

            foreach (DataColumn column in row.Table.Columns)
            {
                // An exact name match wins, with a case-insensitive match as the fallback. Either
                // way the database's own spelling is used in the SQL.
                var name = dbColumns.Keys.FirstOrDefault(key => key == column.ColumnName)
                           ?? dbColumns.Keys.FirstOrDefault(key => string.Equals(key, column.ColumnName, StringComparison.OrdinalIgnoreCase));
                // A row column is not copied if the database table lacks it, if values forces it,
                // or if it is generated (link, router).
                if (name == null || values.ContainsKey(name) || m_generatedColumns.Contains(name))
                {
                    continue;
                }

                var value = row[column];
                // An empty string is sent as NULL unless the column is text or character varying,
                // because an empty string is not a valid value for types such as integer or date.
                Add(name, value is string text && text.Length == 0 && dbColumns[name] != "text" && dbColumns[name] != "character varying" ? null : value);
            }

            // Forced values are appended after the row's columns, so they are included even when
            // their names, such as router, were filtered out above.
            foreach (var pair in values)
            {
                Add(pair.Key, pair.Value);
            }

            // With returning set, ExecuteScalarAsync yields that column of the inserted row; the
            // header insert uses this to get its new link.
            var sql = $"INSERT INTO dbo.{table} ({string.Join(", ", names)}) VALUES ({string.Join(", ", expressions)})"
                      + (returning != null ? $" RETURNING {returning}" : string.Empty);
            await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text, sql, parameters.ToArray()))
            {
                return await command.ExecuteScalarAsync(cancellationToken);
            }
        }

        #endregion
    }
}
