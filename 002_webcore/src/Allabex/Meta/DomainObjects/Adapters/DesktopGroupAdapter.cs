/*
 * Opens, saves and edits a single desktop together with its areas (dbo.desktop_group) and widgets
 * (dbo.desktop_widget). Every public method except LoadImageAsync does its database work inside
 * one DesktopStore.RunAsync session and relies on DesktopStore for loading, saving, link parsing
 * and owner checks. Save2Async receives rows of string literals and works in a fixed order: it
 * settles the desktop row first to get its link, then upserts the areas, inserts, updates or
 * deletes the widgets, and writes the background. Finally it reloads the desktop for the result. A
 * desktop not yet written carries Link "-1".
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Bookmark;
using Allabex.Core.DomainObjects.Desktop;
using Allabex.Core.Exceptions;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Один рабочий стол: открытие, сохранение раскладки и виджетов, фоновый рисунок.
    /// </summary>
    public class DesktopGroupAdapter : IAdapter
    {
        /// <summary>
        /// This name is given to a new standard-mode desktop when no name is passed; other modes
        /// get an empty name.
        /// </summary>
        private const string DEFAULT_NAME = "Рабочий стол";

        /// <summary>
        /// Рабочий стол. Аргументы: [string ссылка, string имя, <see cref="DesktopViewMode"/> вид].
        /// По ссылке — рабочий стол, видимый пользователю; без ссылки — свой рабочий стол этого вида
        /// (и имени, если оно задано), а если его нет — новый, ещё не записанный (Link "-1").
        /// </summary>
        public async Task<DesktopGroupOutcome> GetDesktopAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Missing or wrongly typed arguments become null or standard mode instead of raising
            // an error.
            var link = args.Arguments?.Length > 0 ? args.Arguments[0] as string : null;
            var name = args.Arguments?.Length > 1 ? args.Arguments[1] as string : null;
            var mode = args.Arguments?.Length > 2 && args.Arguments[2] is DesktopViewMode viewMode ? viewMode : DesktopViewMode.standard;

            return await DesktopStore.RunAsync(args, async session =>
            {
                // With a link, the desktop is loaded directly and a null result becomes a
                // SoftException; the own-desktop lookup below is skipped.
                if (!string.IsNullOrEmpty(link))
                {
                    return await DesktopStore.LoadAsync(session, DesktopStore.ParseLink(link))
                           ?? throw new SoftException("Рабочий стол не найден.");
                }

                // $2::varchar IS NULL lets a null name match any name, and among several matches
                // the smallest link wins.
                var own = await session.ScalarAsync(
                    "SELECT link FROM dbo.desktop WHERE owner = " + DesktopStore.CURRENT_USER + " AND mode = $1 AND ($2::varchar IS NULL OR name = $2) " +
                    "ORDER BY link LIMIT 1", (int)mode, name);
                if (own != null)
                {
                    return await DesktopStore.LoadAsync(session, Convert.ToInt32(own));
                }

                // Nothing is written here: the desktop gets a fresh GUID and Link "-1", and it is
                // stored only when it is saved later.
                return new DesktopGroupOutcome
                {
                    Link = "-1",
                    Id = Guid.NewGuid().ToString(),
                    Name = name ?? (mode == DesktopViewMode.standard ? DEFAULT_NAME : string.Empty),
                    DesktopViewMode = mode,
                    Owner = await DesktopStore.CurrentUserAsync(session)
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Сохраняет рабочий стол (<see cref="DesktopEnum.Workspace"/>, <see cref="DesktopEnum.Save2Table"/>):
        /// новый (Link "-1") добавляется пользователю, свой — заменяется целиком.
        /// </summary>
        /// <returns>Сохранённый рабочий стол в <see cref="DesktopSaveResult.Outcome"/>.</returns>
        public async Task<DesktopSaveResult> DesktopOperationAsync(CommandArguments args, DesktopSaveIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // Any other target fails before a session is opened.
            if (identifier.Target != DesktopEnum.Workspace && identifier.Target != DesktopEnum.Save2Table)
            {
                throw new SoftException($"Операция {identifier.Target} над рабочим столом не выполняется.");
            }

            return await DesktopStore.RunAsync(args, async session =>
            {
                // The stored desktop is reloaded by the returned link, so the result shows what
                // the database now holds.
                var link = await DesktopStore.SaveAsync(session, identifier.Desktop);
                return new DesktopSaveResult { Outcome = await DesktopStore.LoadAsync(session, link) };
            }, cancellationToken);
        }

        /// <summary>
        /// Записывает изменения рабочего стола. Аргументы: [<see cref="DesktopGroupSaveOutcome"/>]; значения
        /// строк — литералы SQL (см. db/20-desktops.sql). Изменять можно только свой рабочий стол.
        /// </summary>
        /// <returns><see cref="DesktopSaveResult"/> с рабочим столом после изменений.</returns>
        public async Task<object> Save2Async(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Anything other than a DesktopGroupSaveOutcome in the first argument is treated as no
            // data.
            var changes = args.Arguments?.Length > 0 ? args.Arguments[0] as DesktopGroupSaveOutcome : null;
            if (changes == null)
            {
                throw new SoftException("Нет данных для сохранения");
            }

            // The type argument is object because the method returns Task<object>, while the
            // lambda builds a DesktopSaveResult.
            return await DesktopStore.RunAsync<object>(args, async session =>
            {
                // The desktop row must come first because the area and widget statements need its
                // link. It also stops the save when the user does not own the desktop.
                var link = await SaveDesktopRowAsync(session, changes);

                // In an area row, index 4 is the code, 2 the name, 3 the sort order, 5 collapsed,
                // 6 width, 7 height and 8 background mode; indexes 0 and 1 are not read. A null
                // Items list means no area changes.
                foreach (var item in changes.Items ?? new System.Collections.Generic.List<string[]>())
                {
                    var code = DesktopStore.Literal(item, 4) ?? throw new SoftException("Не указан код области рабочего стола.");
                    // Areas are upserted by (desktop_link, code), so a repeated code overwrites
                    // the earlier values. A missing sort order or collapsed value defaults to 0 or
                    // false, while a missing width or height stays null.
                    await session.ExecuteAsync(
                        "INSERT INTO dbo.desktop_group (desktop_link, name, sort_order, code, collapsed, width, height, background_mode) " +
                        "VALUES ($1, $2, COALESCE($3::integer, 0), $4, COALESCE($5::boolean, false), $6::integer, $7::integer, $8) " +
                        "ON CONFLICT (desktop_link, code) DO UPDATE SET name = EXCLUDED.name, sort_order = EXCLUDED.sort_order, " +
                        "collapsed = EXCLUDED.collapsed, width = EXCLUDED.width, height = EXCLUDED.height, background_mode = EXCLUDED.background_mode",
                        link, DesktopStore.Literal(item, 2), DesktopStore.Literal(item, 3), code, DesktopStore.Literal(item, 5),
                        DesktopStore.Literal(item, 6), DesktopStore.Literal(item, 7), DesktopStore.Literal(item, 8));
                }

                // Widgets are saved one at a time, and a malformed or unknown widget throws part
                // way through the list.
                foreach (var widget in changes.Widgets ?? new System.Collections.Generic.List<string[]>())
                {
                    await SaveWidgetAsync(session, link, widget);
                }

                // The background is written only when ImageModified is set, and changes.Image is
                // stored as passed.
                if (changes.ImageModified)
                {
                    await session.ExecuteAsync("UPDATE dbo.desktop SET background = $2, modified = now() WHERE link = $1", link, changes.Image);
                }

                // The desktop is reloaded after all changes so the result reflects the stored
                // areas, widgets and image.
                return new DesktopSaveResult { Outcome = await DesktopStore.LoadAsync(session, link) };
            }, cancellationToken);
        }

        /// <summary>
        /// Фоновый рисунок рабочего стола. Аргументы: [string ссылка]. Таблица с колонкой background
        /// (пустая, если рабочий стол не виден пользователю).
        /// </summary>
        public async Task<RelationalOutcome> LoadImageAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // This applies the same owner, global and desktop_user conditions as the list query in
            // DesktopHierarchyAdapter, without its is_active filter. A desktop the user cannot see
            // gives an empty table rather than an error.
            var link = DesktopStore.ParseLink(args.Arguments?.Length > 0 ? Convert.ToString(args.Arguments[0]) : null);
            return new RelationalOutcome(await AdapterSql.DataSetAsync(args,
                "SELECT d.background FROM dbo.desktop d WHERE d.link = $1 AND (d.owner = " + DesktopStore.CURRENT_USER +
                " OR d.is_global OR EXISTS (SELECT 1 FROM dbo.desktop_user u WHERE u.desktop_link = d.link AND u.users IN (0, " +
                DesktopStore.CURRENT_USER + ")))", cancellationToken, link));
        }

        /// <summary>
        /// Строка рабочего стола из <see cref="DesktopGroupSaveOutcome.Desktop"/>
        /// ([Link, 'Name', mode, 'Owner', active, global, 'Id', Ratio]): новая добавляется, своя изменяется.
        /// Без неё изменяется рабочий стол <see cref="DesktopGroupSaveOutcome.Link"/>.
        /// </summary>
        /// <returns>Ссылка на рабочий стол.</returns>
        private static async Task<int> SaveDesktopRowAsync(Allabex.Core.Data.Client.AdapterSql.Session session, DesktopGroupSaveOutcome changes)
        {
            // Without a full 8-literal desktop row, only the owner check on changes.Link is done,
            // and that link is returned unchanged.
            var row = changes.Desktop;
            if (row == null || row.Length != 8)
            {
                var existing = DesktopStore.ParseLink(changes.Link);
                await DesktopStore.CheckOwnerAsync(session, existing);
                return existing;
            }

            // The ratio has its culture decimal separator replaced with '.', so the ::numeric
            // casts in both statements below can parse it.
            var link = DesktopStore.Literal(row, 0);
            // Desktop.GetDesktopAsync пишет Ratio в культуре программы ("1,0000" в ru-RU).
            var ratio = DesktopStore.Literal(row, 7)?.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
            // For a new desktop, an empty owner literal falls back to the current user, an empty
            // id to a generated uuid, and a missing ratio to 1. By default it is active and not
            // global, and RETURNING gives back the new link.
            if (DesktopStore.IsNew(link))
            {
                return Convert.ToInt32(await session.ScalarAsync(
                    "INSERT INTO dbo.desktop (name, mode, owner, is_active, is_global, id, ratio) VALUES (COALESCE($1, ''), COALESCE($2::integer, 0), " +
                    "COALESCE(NULLIF($3, '')::integer, " + DesktopStore.CURRENT_USER + "), COALESCE($4::boolean, true), COALESCE($5::boolean, false), " +
                    "COALESCE(NULLIF($6, ''), gen_random_uuid()::varchar), COALESCE($7::numeric, 1)) RETURNING link",
                    DesktopStore.Literal(row, 1), DesktopStore.Literal(row, 2), DesktopStore.Literal(row, 3), DesktopStore.Literal(row, 4),
                    DesktopStore.Literal(row, 5), DesktopStore.Literal(row, 6), ratio));
            }

            // For an existing desktop, null literals leave columns unchanged through COALESCE. The
            // owner and id literals (3 and 6) are not used, so this path never changes ownership.
            var desktopLink = DesktopStore.ParseLink(link);
            var updated = await session.ExecuteAsync(
                "UPDATE dbo.desktop SET name = COALESCE($2, name), mode = COALESCE($3::integer, mode), is_active = COALESCE($4::boolean, is_active), " +
                "is_global = COALESCE($5::boolean, is_global), ratio = COALESCE($6::numeric, ratio), modified = now() " +
                "WHERE link = $1 AND owner = " + DesktopStore.CURRENT_USER,
                desktopLink, DesktopStore.Literal(row, 1), DesktopStore.Literal(row, 2), DesktopStore.Literal(row, 4),
                DesktopStore.Literal(row, 5), ratio);
            // Zero rows means the link does not exist or belongs to someone else, and both cases
            // give the not-owner message.
            if (updated == 0)
            {
                throw new SoftException(DesktopStore.NOT_OWNER_MESSAGE);
            }

            return desktopLink;
        }

        /// <summary>
        /// Виджет из строки <see cref="DesktopGroupSaveOutcome.Widgets"/> (19 литералов): [17] "1" удаляет
        /// виджет, без ссылки [0] он добавляется, иначе изменяется.
        /// </summary>
        private static async Task SaveWidgetAsync(Allabex.Core.Data.Client.AdapterSql.Session session, int desktopLink, string[] widget)
        {
            // In a widget row, index 0 is the link, 2 to 16 are column values, 17 the delete flag
            // and 18 the params; index 1 is not read.
            if (widget == null || widget.Length != 19)
            {
                throw new SoftException("Виджет рабочего стола описан не полностью.");
            }

            var link = DesktopStore.Literal(widget, 0);
            // Deleting a widget that was never stored does nothing. Deletion is limited to this
            // desktop, and no error is raised when no row matches.
            if (DesktopStore.Literal(widget, 17) == "1")
            {
                if (!DesktopStore.IsNew(link))
                {
                    await session.ExecuteAsync("DELETE FROM dbo.desktop_widget WHERE link = $1::integer AND desktop_link = $2", link, desktopLink);
                }

                return;
            }

            // values holds $1 to $17 in column order, with the widget link last as $18. The insert
            // passes only the first 17. A missing widget type becomes the Table type name.
            var values = new object[]
            {
                desktopLink, DesktopStore.Literal(widget, 2), DesktopStore.Literal(widget, 3), DesktopStore.Literal(widget, 4) ?? WidgetTypeDefault,
                DesktopStore.Literal(widget, 5), DesktopStore.Literal(widget, 6), DesktopStore.Literal(widget, 7), DesktopStore.Literal(widget, 8),
                DesktopStore.Literal(widget, 9), DesktopStore.Literal(widget, 10), DesktopStore.Literal(widget, 11), DesktopStore.Literal(widget, 12),
                DesktopStore.Literal(widget, 13), DesktopStore.Literal(widget, 14), DesktopStore.Literal(widget, 15), DesktopStore.Literal(widget, 16),
                DesktopStore.Literal(widget, 18), link
            };

            if (DesktopStore.IsNew(link))
            {
                // Row and column default to 0, collapsed to false and show_header to true; other
                // missing values are stored as null.
                await session.ExecuteAsync(
                    "INSERT INTO dbo.desktop_widget (desktop_link, group_code, squery_code, widget_type, row_index, column_index, width, height, title, " +
                    "refresh_period, collapsed, color, show_header, obj_code, link_var, source_link, params) VALUES ($1, $2, $3, $4, COALESCE($5::integer, 0), " +
                    "COALESCE($6::integer, 0), $7::integer, $8::integer, $9, $10::integer, COALESCE($11::boolean, false), $12, COALESCE($13::boolean, true), " +
                    "$14, $15, $16, $17)", values.Take(17).ToArray());
                return;
            }

            // The update rewrites every column, so a null literal clears a value except where
            // COALESCE supplies a default. The desktop_link condition stops a widget link from
            // another desktop from matching.
            var updated = await session.ExecuteAsync(
                "UPDATE dbo.desktop_widget SET group_code = $2, squery_code = $3, widget_type = $4, row_index = COALESCE($5::integer, 0), " +
                "column_index = COALESCE($6::integer, 0), width = $7::integer, height = $8::integer, title = $9, refresh_period = $10::integer, " +
                "collapsed = COALESCE($11::boolean, false), color = $12, show_header = COALESCE($13::boolean, true), obj_code = $14, link_var = $15, " +
                "source_link = $16, params = $17 WHERE link = $18::integer AND desktop_link = $1", values);
            // Zero rows means the widget link is not on this desktop.
            if (updated == 0)
            {
                throw new SoftException($"Виджет {link} не найден на рабочем столе.");
            }
        }

        /// <summary>
        /// This is the name of WidgetType.Table, used when a widget row gives no type.
        /// </summary>
        private static readonly string WidgetTypeDefault = Allabex.Core.DomainObjects.WidgetType.Table.ToString();
    }
}
