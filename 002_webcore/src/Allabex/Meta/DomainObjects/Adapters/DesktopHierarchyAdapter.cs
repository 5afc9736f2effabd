/*
 * Lists the desktops a user may see and applies operations to them. GetTreeDataSetAsync returns
 * the flat rows of TREE_SQL, optionally after creating a default desktop.
 * BuildNavigationTreeOutcomeAsync turns such rows into a NodeTree by recursive parent_link
 * matching. DesktopOperationAsync dispatches one DesktopEnum operation over a list of links inside
 * a DesktopStore session. Ownership is enforced in the SQL itself: changing statements filter on
 * owner = current user, and ChangeOwnAsync turns a zero row count into the not-owner error.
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
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Bookmark;
using Allabex.Core.DomainObjects.Desktop;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Exceptions;
using Allabex.Core.Tree;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Список рабочих столов пользователя и операции над ними (переименование, доступ, владелец,
    /// удаление, выгрузка).
    /// </summary>
    public class DesktopHierarchyAdapter : IAdapter
    {
        /// <summary>
        /// Every row gets parent_link 0, so the list is a single level. It includes only active
        /// desktops that the user owns, that are global, or that are shared with the user or with
        /// user 0. The user's own desktops sort first, then by name and link, and image marks the
        /// global ones.
        /// </summary>
        private const string TREE_SQL =
            "SELECT d.link, 0 AS parent_link, d.name, CASE WHEN d.is_global THEN 'desktop_global' ELSE 'desktop' END AS image, " +
            "d.id AS code, d.mode, d.owner FROM dbo.desktop d WHERE d.is_active AND (d.owner = " + DesktopStore.CURRENT_USER +
            " OR d.is_global OR EXISTS (SELECT 1 FROM dbo.desktop_user u WHERE u.desktop_link = d.link AND u.users IN (0, " +
            DesktopStore.CURRENT_USER + "))) ORDER BY d.owner = " + DesktopStore.CURRENT_USER + " DESC, d.name, d.link";

        /// <summary>
        /// Строки списка рабочих столов, видимых пользователю (link, parent_link, name, image, code, mode, owner).
        /// Аргументы: [bool проверить наличие] — если у пользователя нет ни одного своего рабочего стола,
        /// ему создаётся рабочий стол по умолчанию.
        /// </summary>
        public async Task<RelationalOutcome> GetTreeDataSetAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Only a boxed true triggers the check; any other value or a missing argument skips
            // it.
            var checkExists = args.Arguments != null && args.Arguments.Length > 0 && args.Arguments[0] is bool check && check;
            if (checkExists)
            {
                // The insert fires only when the user owns no desktop at all, of any mode, active
                // or not. A GUID is generated on every call but used only then.
                await AdapterSql.ExecuteAsync(args,
                    "INSERT INTO dbo.desktop (id, name, owner) SELECT $1, 'Рабочий стол', " + DesktopStore.CURRENT_USER +
                    " WHERE NOT EXISTS (SELECT 1 FROM dbo.desktop WHERE owner = " + DesktopStore.CURRENT_USER + ")",
                    cancellationToken, Guid.NewGuid().ToString());
            }

            return new RelationalOutcome(await AdapterSql.DataSetAsync(args, TREE_SQL, cancellationToken));
        }

        /// <summary>
        /// Дерево из строк первой таблицы набора (link, parent_link, name, image, code): потомки узла
        /// <paramref name="parentLink"/> — верхний уровень.
        /// </summary>
        public Task<NavigationTreeOutcome> BuildNavigationTreeOutcomeAsync(CommandArguments args, INavigationItem rootItem, DataSet dataSet,
            int parentLink, string expandedNodes, CancellationToken cancellationToken = default)
        {
            var tree = new NodeTree<INavigationItem>();
            if (dataSet != null && dataSet.Tables.Count > 0)
            {
                // Rows marked Deleted are skipped because reading their current values would
                // throw.
                var rows = dataSet.Tables[0].Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted).ToList();
                // For example, rows (5, parent 0) and (7, parent 5) with parentLink 0 give node 5
                // at the top and node 7 beneath it.
                AddChildren(rows, parentLink, tree.AddChild);
            }

            return Task.FromResult(new NavigationTreeOutcome { Tree = tree });
        }

        private static void AddChildren(List<DataRow> rows, int parentLink, Func<INavigationItem, INode<INavigationItem>> add)
        {
            // Each call scans all the rows again for children of parentLink.
            foreach (var row in rows.Where(row => Convert.ToInt32(row["parent_link"]) == parentLink))
            {
                var link = Convert.ToInt32(row["link"]);
                var node = add(new NavigationItem
                {
                    NodeId = link.ToString(CultureInfo.InvariantCulture),
                    Name = Convert.ToString(row["name"]),
                    Image = row["image"] as string,
                    Code = row["code"] as string
                });
                // A row that is its own parent is added but not descended into, which avoids
                // endless recursion on that row.
                if (link != parentLink)
                {
                    AddChildren(rows, link, node.AddChild);
                }
            }
        }

        /// <summary>
        /// Операция над рабочими столами. Аргументы: [<see cref="DesktopEnum"/> операция, string имя,
        /// List&lt;string&gt; ссылки на рабочие столы, List&lt;string&gt; второй список (пользователи, владелец)].
        /// Изменять рабочий стол может только его владелец.
        /// </summary>
        public async Task<DesktopSaveResult> DesktopOperationAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // The operation argument is required and cast directly; the later arguments fall back
            // to null or empty lists.
            var operation = (DesktopEnum)args.Arguments[0];
            var name = args.Arguments.Length > 1 ? args.Arguments[1] as string : null;
            var links = (args.Arguments.Length > 2 ? args.Arguments[2] as List<string> : null) ?? new List<string>();
            var second = (args.Arguments.Length > 3 ? args.Arguments[3] as List<string> : null) ?? new List<string>();

            return await DesktopStore.RunAsync(args, async session =>
            {
                var result = new DesktopSaveResult();
                switch (operation)
                {
                    // Every listed desktop is loaded, and the first missing one aborts the whole
                    // operation.
                    case DesktopEnum.Export:
                        foreach (var link in links)
                        {
                            result.Outcomes.Add(await DesktopStore.LoadAsync(session, DesktopStore.ParseLink(link))
                                                ?? throw new SoftException($"Рабочий стол {link} не найден."));
                        }

                        break;
                    case DesktopEnum.Rename:
                        // The name is checked once, then trimmed before it is written.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            throw new SoftException("Не указано наименование рабочего стола.");
                        }

                        foreach (var link in links)
                        {
                            // Rename, delete and set-owner statements filter on the current owner,
                            // so a link that is not the user's own raises the not-owner error.
                            await ChangeOwnAsync(session, "UPDATE dbo.desktop SET name = $2, modified = now() WHERE link = $1 AND owner = " +
                                                          DesktopStore.CURRENT_USER, DesktopStore.ParseLink(link), name.Trim());
                        }

                        break;
                    case DesktopEnum.Delete:
                        foreach (var link in links)
                        {
                            // Deleting follows the same owner rule, with one statement per link.
                            await ChangeOwnAsync(session, "DELETE FROM dbo.desktop WHERE link = $1 AND owner = " + DesktopStore.CURRENT_USER,
                                DesktopStore.ParseLink(link));
                        }

                        break;
                    case DesktopEnum.SetOwner:
                        foreach (var link in links)
                        {
                            // Only the first entry of the second list is used; a missing or
                            // non-numeric entry fails in ParseUser before that link is updated.
                            await ChangeOwnAsync(session, "UPDATE dbo.desktop SET owner = $2, modified = now() WHERE link = $1 AND owner = " +
                                                          DesktopStore.CURRENT_USER, DesktopStore.ParseLink(link), ParseUser(second.FirstOrDefault()));
                        }

                        break;
                    case DesktopEnum.GetUsers:
                    {
                        // GetUsers and SetUsers act on the first link only, and CheckOwnerAsync
                        // stops a non-owner before the sharing rows are read.
                        var link = DesktopStore.ParseLink(links.FirstOrDefault());
                        await DesktopStore.CheckOwnerAsync(session, link);
                        var users = await session.TableAsync("SELECT users FROM dbo.desktop_user WHERE desktop_link = $1 ORDER BY users", link);
                        result.RelationOutcome = new RelationalOutcome(new DataSet { Tables = { users } });
                        break;
                    }
                    case DesktopEnum.SetUsers:
                    case DesktopEnum.ResetUsers:
                    {
                        var link = DesktopStore.ParseLink(links.FirstOrDefault());
                        await DesktopStore.CheckOwnerAsync(session, link);
                        // Sharing is replaced as a whole, deleted before the new set is inserted.
                        // ResetUsers leaves only user 0, which the visibility queries match for
                        // every user.
                        await session.ExecuteAsync("DELETE FROM dbo.desktop_user WHERE desktop_link = $1", link);
                        // Blank entries are dropped and duplicates removed after parsing, so " 5"
                        // and "5" count once.
                        var users = operation == DesktopEnum.ResetUsers
                            ? new List<int> { 0 }
                            : second.Where(user => !string.IsNullOrWhiteSpace(user)).Select(ParseUser).Distinct().ToList();
                        foreach (var user in users)
                        {
                            await session.ExecuteAsync("INSERT INTO dbo.desktop_user (desktop_link, users) VALUES ($1, $2)", link, user);
                        }

                        break;
                    }
                    default:
                        // Any operation not listed above is rejected with this SoftException.
                        throw new SoftException($"Операция {operation} над списком рабочих столов не выполняется.");
                }

                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// A zero row count means the link does not exist or is not owned by the current user, and
        /// both raise the same not-owner message.
        /// </summary>
        private static async Task ChangeOwnAsync(AdapterSql.Session session, string sql, params object[] parameters)
        {
            if (await session.ExecuteAsync(sql, parameters) == 0)
            {
                throw new SoftException(DesktopStore.NOT_OWNER_MESSAGE);
            }
        }

        /// <summary>
        /// Surrounding spaces are trimmed and a leading sign is accepted. Null, empty or
        /// non-numeric input raises a SoftException that quotes the raw value.
        /// </summary>
        private static int ParseUser(string user)
        {
            if (!int.TryParse(user?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
            {
                throw new SoftException($"Некорректный идентификатор пользователя: '{user}'.");
            }

            return uid;
        }
    }
}
