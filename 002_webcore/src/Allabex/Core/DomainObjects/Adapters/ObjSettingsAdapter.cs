/*
 * Reads and edits per-object settings: descriptions in dbo.obj_property, per-user values in
 * dbo.user_nastr and reference links in dbo.user_nastr_refer. A user's effective value is taken
 * from the nearest level: the user, then the roles they belong to, then uid 0. Readers go through
 * ReadPropertiesAsync, whose query builds on the level CTE from SettingsAdapter.UserLevels.
 * Writers first fetch the definition with FindDefinitionAsync, so they store the codes as written
 * in obj_property and can report an unknown setting through Unknown. Changes that touch several
 * rows run inside AdapterSql.InTransactionAsync, and failures come back as a SaveResult whose
 * first argument is true, with a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Core.Tree;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Редактор настроек объекта: описания настроек (dbo.obj_property), значения пользователей (dbo.user_nastr),
    /// ссылки настроек-ссылок (dbo.user_nastr_refer). Значение пользователя наследуется от его групп и системы (uid 0).
    /// </summary>
    public class ObjSettingsAdapter : IAdapter
    {
        /// <summary>
        /// Parameters are $1 (object code) and $2 (user id; 0 becomes the connection user inside
        /// UserLevels). value is the first user_nastr row in level order, so a row at level 0 hides
        /// group and system rows even when its value is NULL. is_own is true only when the target
        /// user has a row or links of their own, not when the value comes from a group or from uid
        /// 0.
        /// </summary>
        private static readonly string PropertiesSql =
            SettingsAdapter.UserLevels("$2") +
            "SELECT p.sname, p.name, p.data_type, p.dict_code, p.case_values, p.group_name, " +
            "(SELECT n.value FROM dbo.user_nastr n JOIN levels l ON l.uid = n.uid WHERE n.obj_code = p.obj_code AND n.sname = p.sname " +
            "ORDER BY l.level LIMIT 1) AS value, " +
            "EXISTS (SELECT 1 FROM dbo.user_nastr n JOIN target t ON t.uid = n.uid WHERE n.obj_code = p.obj_code AND n.sname = p.sname) " +
            "OR EXISTS (SELECT 1 FROM dbo.user_nastr_refer r JOIN target t ON t.uid = r.uid WHERE r.obj_code = p.obj_code AND r.sname = p.sname) AS is_own " +
            "FROM dbo.obj_property p WHERE upper(p.obj_code) = upper($1) ORDER BY p.sort_order, p.sname";

        /// <summary>
        /// Дерево настроек объекта: группы и настройки (NodeId — код настройки, Code — код объекта,
        /// Image — тип данных).
        /// </summary>
        public async Task<ObjSettingsOutcome> LoadOutcomeAsync(CommandArguments args, ObjSettingsIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // System mode passes uid 0. UserLevels turns 0 into the connection user's id, so both
            // modes resolve through the same level chain.
            var uid = identifier.Mode == SettingMode.SystemSettings ? 0 : identifier.User;
            var properties = await ReadPropertiesAsync(args, identifier.ObjCode, uid, cancellationToken);
            var tree = new NodeTree<INavigationItem>();
            // Settings without a group are collected under an empty key. The result is a tree two
            // levels deep: one folder per distinct group_name, with the settings in the order the
            // query returned them.
            foreach (var group in properties.GroupBy(property => property.Group ?? string.Empty))
            {
                // The "group:" prefix keeps a folder's NodeId apart from the setting codes used as
                // NodeId for the leaves.
                var groupNode = tree.AddChild(new NavigationItem { NodeId = "group:" + group.Key, Name = group.Key, Image = "folder", Code = identifier.ObjCode });
                foreach (var property in group)
                {
                    // In Full mode the value is added to the caption, for example a setting
                    // "Timeout" with the value 30 shows as "Timeout: 30". A bold font marks values
                    // the user set themselves rather than inherited.
                    groupNode.AddChild(new NavigationItem
                    {
                        NodeId = property.Code,
                        Name = identifier.Full ? $"{property.Name}: {property.Value}" : property.Name,
                        Image = property.DataType?.ToLowerInvariant(),
                        Code = identifier.ObjCode,
                        NodeFontStyle = property.IsOwn ? NodeFontStyle.Bold : NodeFontStyle.Regular
                    });
                }
            }

            return new ObjSettingsOutcome { Tree = tree };
        }

        /// <summary>
        /// Пользователи и группы (роли базы данных, кроме служебных): в простом режиме — пользователь и его
        /// группы, в расширенном — все, и система (0).
        /// </summary>
        public async Task<UsersListOutcome> GetUsersListAsync(CommandArguments args, UsersGroupsIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // In advanced mode $1 is true, which makes the role filter pass every row. Otherwise
            // only the user's own role and the roles they are a direct member of remain.
            var advanced = identifier.Mode == UsersGroupsMode.AdvancedNodes;
            // The doubled backslash reaches SQL as pg\_%, where the escaped underscore is matched
            // literally, so only role names beginning with "pg_" are excluded. Login roles are
            // typed 'U' and sorted before groups ('G').
            var rows = await AdapterSql.TableAsync(args,
                "SELECT r.oid::integer AS id, CASE WHEN r.rolcanlogin THEN 'U' ELSE 'G' END AS type, r.rolname AS name FROM pg_catalog.pg_roles r " +
                "WHERE r.rolname NOT LIKE 'pg\\_%' AND ($1 OR r.oid::integer = $2 OR r.oid IN (SELECT m.roleid FROM pg_catalog.pg_auth_members m " +
                "WHERE m.member::integer = $2)) ORDER BY r.rolcanlogin DESC, r.rolname", cancellationToken, advanced, identifier.UserId);

            var result = new UsersListOutcome();
            if (advanced)
            {
                // The system entry is added before the rows, so it is listed first; the list then
                // holds uid 0 alongside the roles.
                result.Items.Add(0, Tuple.Create("S", "Система"));
            }

            foreach (DataRow row in rows.Rows)
            {
                // The indexer is used instead of Add, so a repeated id overwrites the earlier
                // entry rather than throwing.
                result.Items[Convert.ToInt32(row["id"])] = Tuple.Create(Convert.ToString(row["type"]), Convert.ToString(row["name"]));
            }

            return result;
        }

        /// <summary>
        /// Настройки объекта со значениями пользователя. Аргументы: [string код объекта, int пользователь].
        /// </summary>
        public async Task<ObjPropertiesOutcome> GetPropertiesAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var properties = await ReadPropertiesAsync(args, Convert.ToString(args.Arguments[0]), Convert.ToInt32(args.Arguments[1]), cancellationToken);
            // Codes are keyed without regard to case. Two codes that differ only in case would
            // make ToDictionary throw an ArgumentException.
            return new ObjPropertiesOutcome { Items = properties.ToDictionary(property => property.Code, StringComparer.OrdinalIgnoreCase) };
        }

        /// <summary>
        /// Настройки объекта пользователя подключения в виде таблицы CSV (разделитель ";", открывается в Excel).
        /// Аргументы: [string код объекта, string версия рабочего места]. Текст — в <see cref="SaveResult.Message"/>.
        /// </summary>
        public async Task<SaveResult> ExportAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            // uid 0 resolves to the connection user. The second argument is read by the caller's
            // signature but does not affect the output.
            var properties = await ReadPropertiesAsync(args, objCode, 0, cancellationToken);
            // Every line ends with CRLF, and the columns follow the header order: object, group,
            // code, name, type, value.
            var text = new StringBuilder("Объект;Группа;Код;Наименование;Тип;Значение\r\n");
            foreach (var property in properties)
            {
                // Each cell passes through Csv, so a name containing ';' or a quote stays in one
                // column.
                text.AppendJoin(';', new[] { objCode, property.Group, property.Code, property.Name, property.DataType, property.Value }.Select(Csv)).Append("\r\n");
            }

            // false marks success; the whole CSV text travels in the message.
            return new SaveResult(false, text.ToString());
        }

        /// <summary>
        /// Очищает значение пользователя (оно перекрывает унаследованное); у настройки-ссылки удаляет его ссылки.
        /// Аргументы: [string объект, string настройка, string справочник, int пользователь, string тип данных].
        /// </summary>
        public async Task<SaveResult> ClearPropertyAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var propCode = Convert.ToString(args.Arguments[1]);
            var uid = Convert.ToInt32(args.Arguments[3]);
            var dataType = Convert.ToString(args.Arguments[4]);
            // The definition supplies the stored spelling of both codes, so the rows deleted or
            // written match what PropertiesSql joins on, whatever case the caller used.
            var definition = await FindDefinitionAsync(args, objCode, propCode, cancellationToken);
            if (definition == null)
            {
                return Unknown(objCode, propCode);
            }

            // A data type from the caller wins; only a null one falls back to the definition. For
            // a REFER setting only the user's links are removed, and any value row is kept.
            if (string.Equals(dataType ?? definition.DataType, "REFER", StringComparison.OrdinalIgnoreCase))
            {
                await AdapterSql.ExecuteAsync(args, "DELETE FROM dbo.user_nastr_refer WHERE uid = $1 AND obj_code = $2 AND sname = $3",
                    cancellationToken, uid, definition.ObjCode, definition.Code);
            }
            else
            {
                // This writes a NULL value instead of deleting the row. The level-0 row then still
                // wins the ORDER BY level LIMIT 1 in PropertiesSql, so the user sees an empty
                // value and not the inherited one.
                await WriteValueAsync(args, uid, definition, null, cancellationToken);
            }

            return new SaveResult();
        }

        /// <summary>
        /// Возвращает пользователю унаследованное значение: удаляет его значение и ссылки.
        /// Аргументы: [string объект, string настройка, int пользователь].
        /// </summary>
        public Task<SaveResult> ResetPropertyAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Deletes only this user's value and links, so their next read falls through to their
            // groups and then to uid 0.
            return DeleteValuesAsync(args, Convert.ToString(args.Arguments[0]), Convert.ToString(args.Arguments[1]), "uid = $3",
                Convert.ToInt32(args.Arguments[2]), cancellationToken);
        }

        /// <summary>
        /// Возвращает всем пользователям системное значение. Аргументы: [string объект, string настройка].
        /// </summary>
        public Task<SaveResult> ResetPropertyAllAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // With $3 = 0, the condition "uid <> 0" removes every user and group row and keeps
            // only the system value.
            return DeleteValuesAsync(args, Convert.ToString(args.Arguments[0]), Convert.ToString(args.Arguments[1]), "uid <> $3", 0, cancellationToken);
        }

        /// <summary>
        /// Назначает пользователям (группам) значение настройки пользователя uid (его действующее значение и ссылки).
        /// Аргументы: [string объект, string настройка, int пользователь, List&lt;int&gt; пользователи].
        /// </summary>
        public async Task<SaveResult> SetPropertyUsersAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var propCode = Convert.ToString(args.Arguments[1]);
            var uid = Convert.ToInt32(args.Arguments[2]);
            // The source user and duplicates are dropped from the targets. An argument that is not
            // an IEnumerable<int> gives an empty list, and then nothing is written.
            var users = (args.Arguments[3] as IEnumerable<int> ?? Enumerable.Empty<int>()).Where(user => user != uid).Distinct().ToList();
            // This is the source user's effective value, which may itself be inherited from a
            // group or from uid 0. It is copied as a concrete value to each target.
            var source = (await ReadPropertiesAsync(args, objCode, uid, cancellationToken))
                .FirstOrDefault(property => string.Equals(property.Code, propCode, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                return Unknown(objCode, propCode);
            }

            // These are the links at the source user's nearest level that has any, read the same
            // way SettingsAdapter.GetLinksAsync resolves them for that user.
            var links = await new SettingsAdapter().GetLinksAsync(AdapterSql.With(args, objCode, propCode, uid), cancellationToken);
            // Each target's value, old links and new links change in one transaction, so a failure
            // part way leaves no target half updated.
            await AdapterSql.InTransactionAsync(args, async session =>
            {
                foreach (var user in users)
                {
                    await session.ExecuteAsync(
                        "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type) VALUES ($1, $2, $3, $4, $5) " +
                        "ON CONFLICT (uid, obj_code, sname) DO UPDATE SET value = EXCLUDED.value, data_type = EXCLUDED.data_type",
                        user, objCode, source.Code, source.Value, source.DataType);
                    // A target's existing links are cleared before the copy. If the source has no
                    // links, the targets end up with none of their own.
                    await session.ExecuteAsync("DELETE FROM dbo.user_nastr_refer WHERE uid = $1 AND obj_code = $2 AND sname = $3", user, objCode, source.Code);
                    foreach (var link in links.Links)
                    {
                        await session.ExecuteAsync("INSERT INTO dbo.user_nastr_refer (uid, obj_code, sname, link, dict_code) VALUES ($1, $2, $3, $4, $5)",
                            user, objCode, source.Code, link, links.DictCode);
                    }
                }

                return true;
            }, cancellationToken);

            return new SaveResult();
        }

        /// <summary>
        /// Добавляет и удаляет ссылки настройки-ссылки пользователя. Аргументы: [List&lt;string&gt; добавленные,
        /// List&lt;string&gt; удалённые, string объект, string настройка, string справочник, int пользователь].
        /// </summary>
        public async Task<SaveResult> SaveReferAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var added = args.Arguments[0] as IEnumerable<string> ?? Enumerable.Empty<string>();
            var removed = args.Arguments[1] as IEnumerable<string> ?? Enumerable.Empty<string>();
            var objCode = Convert.ToString(args.Arguments[2]);
            var propCode = Convert.ToString(args.Arguments[3]);
            var dictCode = args.Arguments[4] as string;
            var uid = Convert.ToInt32(args.Arguments[5]);
            var definition = await FindDefinitionAsync(args, objCode, propCode, cancellationToken);
            if (definition == null)
            {
                return Unknown(objCode, propCode);
            }

            await AdapterSql.InTransactionAsync(args, async session =>
            {
                // Links are trimmed and blank ones skipped. Removals run before additions, so a
                // link present in both lists ends up stored.
                foreach (var link in removed.Select(link => link.Trim()).Where(link => link.Length > 0))
                {
                    await session.ExecuteAsync("DELETE FROM dbo.user_nastr_refer WHERE uid = $1 AND obj_code = $2 AND sname = $3 AND link = $4",
                        uid, definition.ObjCode, definition.Code, link);
                }

                foreach (var link in added.Select(link => link.Trim()).Where(link => link.Length > 0))
                {
                    // ON CONFLICT DO NOTHING skips a row that would break a unique constraint, so
                    // adding a link again is not an error. The dictionary code falls back to the
                    // one in the definition.
                    await session.ExecuteAsync("INSERT INTO dbo.user_nastr_refer (uid, obj_code, sname, link, dict_code) VALUES ($1, $2, $3, $4, $5) " +
                                               "ON CONFLICT DO NOTHING", uid, definition.ObjCode, definition.Code, link, dictCode ?? definition.DictCode);
                }

                return true;
            }, cancellationToken);

            return new SaveResult();
        }

        /// <summary>
        /// Записывает значения настроек пользователя, если все они известны и верны (иначе не записывает ничего).
        /// Аргументы: [string объект, int пользователь, ObjProperty[] настройки (Code, Value)].
        /// </summary>
        public async Task<SaveResult> SavePropertiesAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var uid = Convert.ToInt32(args.Arguments[1]);
            var properties = args.Arguments[2] as IEnumerable<ObjProperty> ?? Enumerable.Empty<ObjProperty>();
            var toWrite = new List<Tuple<ObjProperty, string>>();
            // Every entry is checked before anything is written. The first unknown code or invalid
            // value returns at once with no rows written, and null entries are skipped.
            foreach (var property in properties.Where(property => property != null))
            {
                // This costs one definition query per setting, and each query runs outside the
                // later transaction.
                var definition = await FindDefinitionAsync(args, objCode, property.Code, cancellationToken);
                if (definition == null)
                {
                    return Unknown(objCode, property.Code);
                }

                var error = CheckValue(definition, property.Value);
                if (error != null)
                {
                    return new SaveResult(true, error);
                }

                // The value is kept exactly as sent. For example, "3,5" for a NUMERIC setting
                // passes the check but is stored with its comma.
                toWrite.Add(Tuple.Create(definition, property.Value));
            }

            await AdapterSql.InTransactionAsync(args, async session =>
            {
                // All upserts share one transaction. If a code appears twice, the later entry's
                // value is the one left stored.
                foreach (var (definition, value) in toWrite)
                {
                    await session.ExecuteAsync(
                        "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type) VALUES ($1, $2, $3, $4, $5) " +
                        "ON CONFLICT (uid, obj_code, sname) DO UPDATE SET value = EXCLUDED.value, data_type = EXCLUDED.data_type",
                        uid, definition.ObjCode, definition.Code, value, definition.DataType);
                }

                return true;
            }, cancellationToken);

            return new SaveResult();
        }

        /// <summary>
        /// Проверяет значение настройки по её типу данных. Аргументы: [string объект, string настройка, string значение,
        /// int пользователь]. <see cref="SaveResult.Fail"/> и сообщение — если значение неверно или настройка неизвестна.
        /// </summary>
        public async Task<SaveResult> CheckSettingAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var propCode = Convert.ToString(args.Arguments[1]);
            var definition = await FindDefinitionAsync(args, objCode, propCode, cancellationToken);
            if (definition == null)
            {
                return Unknown(objCode, propCode);
            }

            // A value that is not a string counts as null, which CheckValue accepts.
            var error = CheckValue(definition, args.Arguments[2] as string);
            return error == null ? new SaveResult() : new SaveResult(true, error);
        }

        /// <summary>
        /// Ошибка значения настройки или null, если значение верно (пустое значение верно всегда).
        /// </summary>
        private static string CheckValue(ObjProperty definition, string value)
        {
            // Null or empty is always accepted, which lets a caller clear a value without a type
            // check.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // A missing data type is treated as CHAR, and CHAR, like any type not listed here,
            // accepts any text.
            var valid = (definition.DataType ?? "CHAR").ToUpperInvariant() switch
            {
                "INT" => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
                "NUMERIC" => decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out _),
                "DATETIME" => DateTime.TryParseExact(value, new[] { "dd.MM.yyyy", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                "BOOL" => value == "0" || value == "1",
                "CASE" => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 1 &&
                          index <= (definition.CaseValues ?? string.Empty).Split('#', StringSplitOptions.RemoveEmptyEntries).Length,
                _ => true
            };

            return valid ? null : $"Значение '{value}' не подходит для настройки «{definition.Name}» ({definition.DataType}).";
        }

        /// <summary>
        /// This is the shared failure for a setting code that does not match any description.
        /// </summary>
        private static SaveResult Unknown(string objCode, string propCode)
        {
            return new SaveResult(true, $"Настройка {objCode}.{propCode} не найдена.");
        }

        /// <summary>
        /// Matches object and setting codes without regard to case and returns the first matching
        /// row, or null. Null codes are sent as empty strings, so the query still runs.
        /// </summary>
        private static async Task<ObjProperty> FindDefinitionAsync(CommandArguments args, string objCode, string propCode, CancellationToken cancellationToken)
        {
            var rows = await AdapterSql.TableAsync(args,
                "SELECT obj_code, sname, name, data_type, dict_code, case_values, group_name FROM dbo.obj_property " +
                "WHERE upper(obj_code) = upper($1) AND upper(sname) = upper($2)", cancellationToken, objCode ?? string.Empty, propCode ?? string.Empty);
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            var row = rows.Rows[0];
            // The codes come back as stored in obj_property, and callers use these in their
            // writes.
            return new ObjProperty
            {
                ObjCode = Convert.ToString(row["obj_code"]),
                Code = Convert.ToString(row["sname"]),
                Name = Convert.ToString(row["name"]),
                DataType = Convert.ToString(row["data_type"]),
                DictCode = row["dict_code"] as string,
                CaseValues = row["case_values"] as string,
                Group = row["group_name"] as string
            };
        }

        /// <summary>
        /// Gives one ObjProperty per described setting, in sort_order and then code order, with the
        /// effective value for uid. ObjCode keeps the caller's spelling, not the stored one.
        /// </summary>
        private static async Task<List<ObjProperty>> ReadPropertiesAsync(CommandArguments args, string objCode, int uid, CancellationToken cancellationToken)
        {
            var rows = await AdapterSql.TableAsync(args, PropertiesSql, cancellationToken, objCode ?? string.Empty, uid);
            return rows.Rows.Cast<DataRow>().Select(row => new ObjProperty
            {
                ObjCode = objCode,
                Code = Convert.ToString(row["sname"]),
                Name = Convert.ToString(row["name"]),
                DataType = Convert.ToString(row["data_type"]),
                DictCode = row["dict_code"] as string,
                CaseValues = row["case_values"] as string,
                Group = row["group_name"] as string,
                Value = row["value"] as string,
                IsOwn = (bool)row["is_own"]
            }).ToList();
        }

        /// <summary>
        /// A single upsert on its own connection call, without a transaction. Passing a null value
        /// leaves a row that hides any inherited value.
        /// </summary>
        private static async Task WriteValueAsync(CommandArguments args, int uid, ObjProperty definition, string value, CancellationToken cancellationToken)
        {
            await AdapterSql.ExecuteAsync(args,
                "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type) VALUES ($1, $2, $3, $4, $5) " +
                "ON CONFLICT (uid, obj_code, sname) DO UPDATE SET value = EXCLUDED.value, data_type = EXCLUDED.data_type",
                cancellationToken, uid, definition.ObjCode, definition.Code, value, definition.DataType);
        }

        /// <summary>
        /// userCondition is spliced into both DELETE statements and is the only filter on users. $3
        /// is bound to uid, and both statements run in one transaction.
        /// </summary>
        private static async Task<SaveResult> DeleteValuesAsync(CommandArguments args, string objCode, string propCode, string userCondition, int uid,
            CancellationToken cancellationToken)
        {
            var definition = await FindDefinitionAsync(args, objCode, propCode, cancellationToken);
            if (definition == null)
            {
                return Unknown(objCode, propCode);
            }

            await AdapterSql.InTransactionAsync(args, async session =>
            {
                await session.ExecuteAsync("DELETE FROM dbo.user_nastr WHERE obj_code = $1 AND sname = $2 AND " + userCondition,
                    definition.ObjCode, definition.Code, uid);
                await session.ExecuteAsync("DELETE FROM dbo.user_nastr_refer WHERE obj_code = $1 AND sname = $2 AND " + userCondition,
                    definition.ObjCode, definition.Code, uid);
                return true;
            }, cancellationToken);

            return new SaveResult();
        }

        /// <summary>
        /// A field is quoted only if it holds ';', a quote, CR or LF, and inner quotes are doubled,
        /// so a"b becomes "a""b". A null field becomes empty.
        /// </summary>
        private static string Csv(string value)
        {
            value ??= string.Empty;
            return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
