/*
 * Reads and writes desktops, with their groups and widgets, through an AdapterSql.Session, using
 * SQL that gets the acting user from the CURRENT_USER expression. LoadAsync runs three queries for
 * one link: the desktop row filtered by VISIBLE, then its groups, then its widgets. It maps these
 * rows into a DesktopGroupOutcome. SaveAsync either inserts a new desktop or updates one the user
 * owns, then writes the passed groups and widgets. Ownership is checked in SQL by an owner =
 * CURRENT_USER condition, and a failed check raises SoftException with NOT_OWNER_MESSAGE. IsNew,
 * ParseLink, Literal and ParseEnum turn client strings and database values into usable keys, text
 * and enum values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Desktop;
using Allabex.Core.Exceptions;
using Allabex.Core.Serialization;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Чтение и запись рабочих столов в таблицах dbo.desktop, dbo.desktop_group и dbo.desktop_widget
    /// (общие для адаптеров рабочих столов). Пользователь — пользователь подключения
    /// (dbo.user_id(current_user)); видит он свои рабочие столы, общие и открытые ему, изменяет — только свои.
    /// </summary>
    internal static class DesktopStore
    {
        /// <summary>
        /// Inserted verbatim into the SQL text below, so the database, not the caller, decides
        /// which user is acting.
        /// </summary>
        internal const string CURRENT_USER = "dbo.user_id(current_user)";

        /// <summary>
        /// SaveAsync and CheckOwnerAsync both use this message, so a missing desktop and another
        /// user's desktop look the same to the client.
        /// </summary>
        internal const string NOT_OWNER_MESSAGE = "Рабочий стол не найден или принадлежит другому пользователю.";

        /// <summary>
        /// A desktop is visible if the user owns it, if it is global, or if a desktop_user row
        /// links it to the user or to the value 0. The condition expects the desktop table to be
        /// aliased d.
        /// </summary>
        private const string VISIBLE =
            "(d.owner = " + CURRENT_USER + " OR d.is_global OR EXISTS (SELECT 1 FROM dbo.desktop_user u " +
            "WHERE u.desktop_link = d.link AND u.users IN (0, " + CURRENT_USER + ")))";

        /// <summary>
        /// $1 is the desktop link. Because VISIBLE is added, a desktop the user cannot see returns
        /// no row, just like one that does not exist.
        /// </summary>
        private const string DESKTOP_SQL =
            "SELECT d.link, d.id, d.name, d.mode, d.owner, d.is_global, d.ratio, d.background_mode, d.background " +
            "FROM dbo.desktop d WHERE d.link = $1 AND " + VISIBLE;

        /// <summary>
        /// Groups with equal sort_order are ordered by link, so their order stays the same between
        /// loads.
        /// </summary>
        private const string GROUPS_SQL =
            "SELECT code, name, sort_order, collapsed, width, height, background_mode FROM dbo.desktop_group " +
            "WHERE desktop_link = $1 ORDER BY sort_order, link";

        /// <summary>
        /// Widgets come back ordered by row, then column, then link.
        /// </summary>
        private const string WIDGETS_SQL =
            "SELECT link, group_code, squery_code, widget_type, row_index, column_index, width, height, title, refresh_period, " +
            "collapsed, color, show_header, obj_code, link_var, source_link, params FROM dbo.desktop_widget " +
            "WHERE desktop_link = $1 ORDER BY row_index, column_index, link";

        /// <summary>
        /// Сеанс вне транзакции: каждый запрос на своём подключении вызова.
        /// </summary>
        internal static Task<T> RunAsync<T>(CommandArguments args, Func<AdapterSql.Session, Task<T>> action, CancellationToken cancellationToken)
        {
            return AdapterSql.InTransactionAsync(args, action, cancellationToken);
        }

        /// <summary>
        /// Идентификатор пользователя подключения.
        /// </summary>
        internal static async Task<int?> CurrentUserAsync(AdapterSql.Session session)
        {
            // The database evaluates CURRENT_USER. A null result is returned as null and is not
            // converted.
            var uid = await session.ScalarAsync("SELECT " + CURRENT_USER);
            return uid == null ? (int?)null : Convert.ToInt32(uid);
        }

        /// <summary>
        /// Рабочий стол, видимый пользователю, со всеми областями и виджетами; null — нет такого.
        /// </summary>
        internal static async Task<DesktopGroupOutcome> LoadAsync(AdapterSql.Session session, int link)
        {
            var desktops = await session.TableAsync(DESKTOP_SQL, link);
            // No row means the desktop either does not exist or is not visible to this user; both
            // cases return null.
            if (desktops.Rows.Count == 0)
            {
                return null;
            }

            var row = desktops.Rows[0];
            // The background bytea becomes Base64 only when it is not empty, so NULL and an empty
            // array both give null. Enum columns stored as text go through ParseEnum, so NULL or
            // an unknown name gives the enum's default.
            var outcome = new DesktopGroupOutcome
            {
                Link = Convert.ToString(row["link"], CultureInfo.InvariantCulture),
                Id = Convert.ToString(row["id"]),
                Name = Convert.ToString(row["name"]),
                DesktopViewMode = (DesktopViewMode)Convert.ToInt32(row["mode"]),
                Owner = row["owner"] is DBNull ? (int?)null : Convert.ToInt32(row["owner"]),
                IsGlobal = Convert.ToBoolean(row["is_global"]),
                Ratio = Convert.ToDecimal(row["ratio"]),
                BackgroundMode = ParseEnum<DesktopBackgroundMode>(row["background_mode"]),
                BackgroundImageBase64 = row["background"] is byte[] background && background.Length > 0 ? Convert.ToBase64String(background) : null
            };

            // Groups and widgets are read by link without VISIBLE, because the desktop row for
            // that link has already passed that check.
            foreach (DataRow group in (await session.TableAsync(GROUPS_SQL, link)).Rows)
            {
                outcome.Groups.Add(new DesktopGroupItem
                {
                    Code = Convert.ToString(group["code"]),
                    Name = group["name"] as string,
                    SortOrder = Convert.ToInt32(group["sort_order"]),
                    Collapsed = Convert.ToBoolean(group["collapsed"]),
                    Width = group["width"] is DBNull ? (int?)null : Convert.ToInt32(group["width"]),
                    Height = group["height"] is DBNull ? (int?)null : Convert.ToInt32(group["height"]),
                    BackgroundMode = ParseEnum<DesktopBackgroundMode>(group["background_mode"])
                });
            }

            foreach (DataRow widget in (await session.TableAsync(WIDGETS_SQL, link)).Rows)
            {
                // The params column holds XML. NULL or an empty string gives an empty list and is
                // not deserialized.
                outcome.WidgetPanel.Settings.Widgets.Add(new DesktopWidget
                {
                    Link = Convert.ToString(widget["link"], CultureInfo.InvariantCulture),
                    GroupCode = widget["group_code"] as string,
                    SqueryCode = widget["squery_code"] as string,
                    WidgetType = ParseEnum<WidgetType>(widget["widget_type"]),
                    Row = Convert.ToInt32(widget["row_index"]),
                    Column = Convert.ToInt32(widget["column_index"]),
                    Width = widget["width"] is DBNull ? (int?)null : Convert.ToInt32(widget["width"]),
                    Height = widget["height"] is DBNull ? (int?)null : Convert.ToInt32(widget["height"]),
                    Title = widget["title"] as string,
                    RefreshPeriod = widget["refresh_period"] is DBNull ? (int?)null : Convert.ToInt32(widget["refresh_period"]),
                    Collapsed = Convert.ToBoolean(widget["collapsed"]),
                    Color = widget["color"] as string,
                    ShowHeader = Convert.ToBoolean(widget["show_header"]),
                    ObjCode = widget["obj_code"] as string,
                    LinkVar = widget["link_var"] as string,
                    SourceLink = widget["source_link"] as string,
                    Params = widget["params"] is string xml && xml.Length > 0
                        ? xml.XmlDeserializeFromString<List<WidgetParams>>()
                        : new List<WidgetParams>()
                });
            }

            return outcome;
        }

        /// <summary>
        /// Записывает рабочий стол целиком: новый (Link пуст или "-1") — от имени пользователя, с новым
        /// идентификатором; существующий — только свой. Области и виджеты заменяются переданными, фон —
        /// если он передан.
        /// </summary>
        /// <returns>Ссылка на записанный рабочий стол.</returns>
        internal static async Task<int> SaveAsync(AdapterSql.Session session, DesktopGroupOutcome desktop)
        {
            if (desktop == null)
            {
                // A null desktop is rejected before anything is written.
                throw new SoftException("Нет данных для сохранения");
            }

            // Decoding before any SQL means bad Base64 fails before any write. A null value stores
            // NULL on insert and keeps the current image on update, through COALESCE.
            var background = string.IsNullOrEmpty(desktop.BackgroundImageBase64) ? null : Convert.FromBase64String(desktop.BackgroundImageBase64);
            int link;
            // For example, a Link of "", "-1" or " NULL " takes this branch. The id is a fresh
            // GUID string, the owner is set in SQL, and RETURNING link gives the key used for the
            // child rows.
            if (IsNew(desktop.Link))
            {
                link = Convert.ToInt32(await session.ScalarAsync(
                    "INSERT INTO dbo.desktop (id, name, mode, owner, is_global, ratio, background_mode, background) " +
                    "VALUES ($1, $2, $3, " + CURRENT_USER + ", $4, $5, $6, $7) RETURNING link",
                    Guid.NewGuid().ToString(), desktop.Name ?? string.Empty, (int)desktop.DesktopViewMode, desktop.IsGlobal,
                    desktop.Ratio, desktop.BackgroundMode.ToString(), background));
            }
            else
            {
                // ParseLink also accepts a quoted link, so "'42'" becomes 42.
                link = ParseLink(desktop.Link);
                // The owner condition makes this update affect zero rows when the desktop is
                // missing or belongs to someone else. A null Name is stored as an empty string.
                var updated = await session.ExecuteAsync(
                    "UPDATE dbo.desktop SET name = $2, mode = $3, is_global = $4, ratio = $5, background_mode = $6, " +
                    "background = COALESCE($7, background), modified = now() WHERE link = $1 AND owner = " + CURRENT_USER,
                    link, desktop.Name ?? string.Empty, (int)desktop.DesktopViewMode, desktop.IsGlobal, desktop.Ratio,
                    desktop.BackgroundMode.ToString(), background);
                // Checked before the deletes, so a non-owner never clears another user's groups or
                // widgets. A Link of "0" is not new and ends up here too, unless a desktop with
                // link 0 is owned by the user.
                if (updated == 0)
                {
                    throw new SoftException(NOT_OWNER_MESSAGE);
                }

                // All existing groups and widgets are removed and then re-inserted from the passed
                // lists, so anything the client leaves out is deleted.
                await session.ExecuteAsync("DELETE FROM dbo.desktop_group WHERE desktop_link = $1", link);
                await session.ExecuteAsync("DELETE FROM dbo.desktop_widget WHERE desktop_link = $1", link);
            }

            // A null Groups list inserts nothing. On update this leaves the desktop with no
            // groups, because they were just deleted.
            foreach (var group in desktop.Groups ?? new List<DesktopGroupItem>())
            {
                await session.ExecuteAsync(
                    "INSERT INTO dbo.desktop_group (desktop_link, name, sort_order, code, collapsed, width, height, background_mode) " +
                    "VALUES ($1, $2, $3, $4, $5, $6, $7, $8)",
                    link, group.Name, group.SortOrder, group.Code, group.Collapsed, group.Width, group.Height, group.BackgroundMode.ToString());
            }

            // A null WidgetPanel, Settings or Widgets all mean no widgets. Enums are stored by
            // name, which ParseEnum reads back. Params are stored as XML only when the list is not
            // empty; otherwise NULL is stored, which LoadAsync reads back as an empty list.
            foreach (var widget in desktop.WidgetPanel?.Settings?.Widgets ?? new List<DesktopWidget>())
            {
                await session.ExecuteAsync(
                    "INSERT INTO dbo.desktop_widget (desktop_link, group_code, squery_code, widget_type, row_index, column_index, width, " +
                    "height, title, refresh_period, collapsed, color, show_header, obj_code, link_var, source_link, params) " +
                    "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17)",
                    link, widget.GroupCode, widget.SqueryCode, widget.WidgetType.ToString(), widget.Row, widget.Column, widget.Width,
                    widget.Height, widget.Title, widget.RefreshPeriod, widget.Collapsed, widget.Color, widget.ShowHeader, widget.ObjCode,
                    widget.LinkVar, widget.SourceLink, widget.Params != null && widget.Params.Count > 0 ? widget.Params.XmlSerializeToString() : null);
            }

            // The link is either the new key from RETURNING or the parsed existing one.
            return link;
        }

        /// <summary>
        /// Рабочий стол пользователя не найден (или чужой): бросает <see cref="SoftException"/>.
        /// </summary>
        internal static async Task CheckOwnerAsync(AdapterSql.Session session, int link)
        {
            var owned = await session.ScalarAsync("SELECT 1 FROM dbo.desktop WHERE link = $1 AND owner = " + CURRENT_USER, link);
            // A null scalar, meaning no matching row, is treated as missing or not owned.
            if (owned == null)
            {
                throw new SoftException(NOT_OWNER_MESSAGE);
            }
        }

        internal static bool IsNew(string link)
        {
            // Surrounding spaces are ignored. Blank text, "-1" and "null" in any case count as
            // new; "0" and "-2" do not.
            return string.IsNullOrWhiteSpace(link) || link.Trim() == "-1" || link.Trim().Equals("null", StringComparison.OrdinalIgnoreCase);
        }

        internal static int ParseLink(string link)
        {
            // Spaces are trimmed first, then single quotes at either end, so " '17' " and "'17"
            // both give 17. Null or non-numeric text raises SoftException that quotes the original
            // value.
            if (!int.TryParse(link?.Trim().Trim('\''), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                throw new SoftException($"Некорректная ссылка на рабочий стол: '{link}'.");
            }

            return value;
        }

        /// <summary>
        /// Значение литерала SQL, как их присылает клиент: null (или отсутствие значения) — null,
        /// 'текст' — текст без кавычек (удвоенные кавычки — одна), иначе — сам текст без пробелов по краям.
        /// </summary>
        internal static string Literal(string[] values, int index)
        {
            // An index past the end and a null element are both treated as SQL null.
            if (values == null || index >= values.Length || values[index] == null)
            {
                return null;
            }

            var value = values[index].Trim();
            // Only an unquoted null, in any case, becomes null; a quoted 'null' stays as the text
            // null.
            if (value.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // For example, 'O''Brien' becomes O'Brien. A single ' character is shorter than 2, so
            // it is returned unchanged.
            if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
            {
                return value.Substring(1, value.Length - 2).Replace("''", "'");
            }

            return value;
        }

        internal static T ParseEnum<T>(object value) where T : struct
        {
            // Only strings are parsed, ignoring case. Numeric strings are also accepted by
            // Enum.TryParse. DBNull, other types and unknown names give default(T).
            return value is string text && System.Enum.TryParse<T>(text, true, out var result) ? result : default;
        }
    }
}
