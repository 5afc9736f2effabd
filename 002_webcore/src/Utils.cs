/*
 * Collects static helpers for the web layer. They cover loose string tests that treat null-like
 * client text as empty, escaping for LIKE, XML and DataTable filters, parsing of comma-separated
 * parameter lists into typed dictionaries, column type codes, IPv4 range checks and property
 * copying by reflection. Two values persist for the process: application settings read through
 * SettingsAdapter, and the cache database type, read once from configuration. EscapeLikeValue
 * depends on that type, so its handling of backslashes follows the configured cache database.
 */
namespace web_core
{
    using Allabex.Core.Configuration;
    using Allabex.Core.Data;
    using Allabex.Core.Data.Client;
    using Allabex.Core.DomainObjects.Adapters;
    using Allabex.Core.Reflection;
    using Allabex.Meta.DomainObjects;
    using Allabex.Meta.DomainObjects.ObjectAliases;
    using Allabex.Meta.ReportParser;
    using Models;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using Alias = Allabex.Core.Configuration.Alias;
    using Allabex.Core.Collections;

    public static class Utils
    {
        /// <summary>
        /// Holds application settings fetched by GetAppCacheSetting; entries are added and never
        /// removed here, so a value once read is served for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> m_appSettingsDictionary = new ConcurrentDictionary<string, string>();
        public static readonly Lazy<ConcurrentHashSet<string>> m_synchronizationLazy = new Lazy<ConcurrentHashSet<string>>();
        
        private static WebCache m_cacheType;
        private static bool m_cacheTypeInit;

        /// <summary>
        /// True for "true" or 1 in any letter case with surrounding spaces ignored, so " TRUE ",
        /// "1" and the integer 1 all pass.
        /// </summary>
        public static bool IsOn(object v) => (IsStringsEqual(v, "true")) || (IsStringsEqual(v, 1));

        public static bool IsStringsEqual(object stringA, object stringB)
        {
            // Both values are compared by their trimmed ToString text, ignoring case; a null on
            // either side gives false, even when both are null.
            return (stringA != null && stringB != null) &&
                string.Equals(stringA.ToString().Trim(), stringB.ToString().Trim(), StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsStringEmpty(object stringA)
        {
            var text = string.IsNullOrWhiteSpace(stringA?.ToString()) ? string.Empty : stringA.ToString().ToLower().Trim();
            // Counts as empty: null, whitespace, DBNull, and the texts null, "null" with its
            // quotes, na and undefined in any case, as clients may send for missing values.
            return (string.IsNullOrWhiteSpace(stringA?.ToString()) || stringA == DBNull.Value || text == "\"null\"" || text == "null" || text == "na") || text == "undefined";
        }

        public static string CorrectClientString(string str) => IsStringEmpty(str) ? string.Empty : str;

        public static bool IsNumber(object value)
        {
            if (IsStringEmpty(value)) return false;
            try
            {
                double n;
                // Parses with the current culture's number format, so the accepted decimal
                // separator follows that culture.
                return double.TryParse(value.ToString(), out n);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Computes a 16-bit CRC over the ASCII bytes with reflected polynomial 0xA001 and start
        /// value 0xFFFF, returned as "v" plus lowercase hex without leading zeros, so 0x0A3F yields
        /// "va3f".
        /// </summary>
        public static string ToCRC16(string value)
        {
            if (Allabex.Core.Utils.Utils.IsDBNullOrEmpty(value)) throw new ArgumentException("value обязателен");
            var bytes = Encoding.ASCII.GetBytes(value);
            var crc = 0xFFFF;
            foreach (var x in bytes)
            {
                crc = crc ^ x;
                for (int i = 8; i != 0; i--)
                {
                    if ((crc & 1) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return "v" + Convert.ToString(crc, 16);
        }

        /// <summary>
        /// Определяет что передан тип сервера кэша postgres или нет
        /// </summary>
        /// <returns>Истина, если тип кэша postgres иначе лож</returns>
        public static bool IsPostgresCache() => CacheType == WebCache.PostgreSql;

        private static WebCache CacheType
        {
            get
            {
                // The cache type is resolved on first read and then reused; later configuration
                // changes are not picked up.
                if (m_cacheTypeInit) return m_cacheType;
                var values = DataProvider.ExtractValues(CustomSettings<SystemSettings, PlatformConfigSection>.Config.SqlCache);
                if (values == null) throw new ArgumentNullException("SqlCache");
                m_cacheType = values.DataSourceType == DataSourceTypes.PostgreSQL ? WebCache.PostgreSql : WebCache.SqlServer;
                m_cacheTypeInit = true;
                return m_cacheType;
            }
        }

        /// <summary>
        /// Prefixes _ and % with a backslash so they match literally, doubles single quotes, and
        /// doubles backslashes only for a PostgreSQL cache. Example: 50%_a'b becomes 50\%\_a''b.
        /// </summary>
        public static string EscapeLikeValue(string value)
        {
            if (value == null) return "null";

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '_':
                        sb.Append("\\").Append(c);
                        break;
                    case '%':
                        sb.Append("\\").Append(c);
                        break;
                    case '\'':
                        sb.Append("''");
                        break;
                    case '\\':
                        if (IsPostgresCache())
                            sb.Append("\\\\");
                        else
                            sb.Append(c);
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public static async Task<string> GetAppCacheSetting(UserSession user, string code, string property)
        {
            if (user == null) throw new ArgumentException("параметр UserID обязателен");
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("параметр code обязателен");
            if (string.IsNullOrWhiteSpace(property)) throw new ArgumentException("параметр property обязателен");
            var connect = user.ConnectionSettings;
            // The key is built from server, database, code and property, so separate databases and
            // properties keep separate values.
            var dictKey = $"{connect.Server}_{connect.DataBase}_{code}_{property}";

            // A hit returns without reading the server; the key carries no user, so every user of
            // the same server and database shares the value.
            if (m_appSettingsDictionary.TryGetValue(dictKey, out var cachedSettings)) return cachedSettings;

            var args = new CommandArguments(user.DataSource);
            cachedSettings = await user.GetAdapter<SettingsAdapter>().GetValueAsync(args, code, property);
            // If another call stored the key first, TryAdd keeps that value while this call still
            // returns its own.
            m_appSettingsDictionary.TryAdd(dictKey, cachedSettings);

            return cachedSettings;
        }

        /// <summary>
        /// Проверить наличие и вернуть значения колонки
        /// </summary>
        /// <param name="row">Основная строка данных</param>
        /// <param name="columnName">Имя колонки</param>
        /// <returns>Значение колонки</returns>
        public static string CellValue(DataRow row, string columnName)
        {
            // Missing columns and empty-looking values, as IsStringEmpty defines them, both give
            // an empty string.
            if (!row.Table.Columns.Contains(columnName) || IsStringEmpty(row[columnName])) return string.Empty;
            var argument = row[columnName].ToString().Trim();

            // DateTime columns keep only the first ten characters of their text.
            if (row.Table.Columns[columnName].DataType == typeof(DateTime))
                argument = argument.Substring(0, 10);

            return argument.Trim();
        }

        /// <summary>
        /// Поиск строки по ссылке в соответствующей таблице данных документа
        /// </summary>
        /// <param name="outcome">Основные данные документа</param>
        /// <param name="settings">Настройки документа</param>
        /// <param name="link">Ссылка (число)</param>
        /// <returns>Строка данных</returns>
        public static DataRow FindRow(DocumentEditOutcome outcome, DocumentSettingsOutcome settings, string link)
        {

            // Returns null when the link, the data tables or the aliases are absent.
            if (string.IsNullOrEmpty(link) || outcome.Data == null || outcome.Data.Tables.Count == 0 || settings?.ObjectAliases == null) return null;

            foreach (DataTable table in outcome.Data.Tables)
            {
                var alias = settings.ObjectAliases.GetAliasByName(table.TableName);
                if (alias == null || string.IsNullOrEmpty(alias.KeyField)) continue;


                // The link goes into the filter unquoted, so it has to be numeric text; tables are
                // searched in order and the first match wins.
                var selected = table.Select(alias.KeyField + "=" + link);

                if (selected.Length != 0) return selected[0];
            }
            return null;
        }

        /// <summary>
        /// Maps a column description to a one-letter type code: N integer, B boolean, D date, Y
        /// fractional number, C anything else.
        /// </summary>
        public static string XTypeChar(Dictionary<string, object> column)
        {
            var dt = column.ContainsKey("DataType") ? column["DataType"]?.ToString() : "";

            if (!string.IsNullOrEmpty(dt))
            {
                // A DataType that names no ExpandedTypeCode value skips this switch and reaches
                // the final "C".
                if (Enum.TryParse(typeof(ExpandedTypeCode), dt, true, out var res))
                {
                    switch ((ExpandedTypeCode)res)
                    {
                        case ExpandedTypeCode.SByte:
                        case ExpandedTypeCode.Byte:
                        case ExpandedTypeCode.Int16:
                        case ExpandedTypeCode.UInt16:
                        case ExpandedTypeCode.Int32:
                        case ExpandedTypeCode.UInt32:
                        case ExpandedTypeCode.Int64:
                        case ExpandedTypeCode.UInt64:
                            return "N";
                        case ExpandedTypeCode.Boolean:
                            return "B";
                        case ExpandedTypeCode.DateTime:
                            return "D";
                        case ExpandedTypeCode.Double:
                        case ExpandedTypeCode.Decimal:
                            return "Y";
                        default:
                            return "C";
                    }
                }
            }
            else
            {
                switch (column.ContainsKey("xtype") ? column["xtype"]?.ToString().ToLower() : "")
                {
                    case "numbercolumn":
                        var format = column.ContainsKey("format") ? column["format"]?.ToString() : "";
                        if (!string.IsNullOrEmpty(format))
                        {
                            // A format with a comma or dot, like 0,000.00, means fractional (Y); a
                            // format like 0 means integer (N); no format at all means Y.
                            return format.Contains(',') || format.Contains('.') ? "Y" : "N";
                        }

                        return "Y";
                    case "system.int":
                        return "N";
                    case "datecolumn":
                        return "D";
                    case "checkcolumn":
                        return "B";
                    default:
                        return "C";
                }
            }
            return "C";
        }

        public static int GetULink31()
        {
            // Draws a link value between 0 and 2137483647 from a new FastRandom instance.
            var fast = new Allabex.Core.Utils.FastRandom();
            var link = fast.Next(0, 2137483647);
            fast.Reinitialise(link);
            return link;
        }

        /// <summary>
        /// Splits comma-separated values where "\," stands for a literal comma, after dropping
        /// every "undefined," entry. Example: a\,b,undefined,c gives "a,b" and "c".
        /// </summary>
        private static string[] SplitSV(string value)
        {
            if (value == null)
                value = "";
            value = value.Replace("undefined,", "");

            var temp = value.Replace("\\,", "#COM#");

            temp = temp.Replace(",", "~");

            temp = temp.Replace("#COM#", ",");

            return temp.Split('~');
        }

        /// <summary>
        /// Pairs each name with the value at the same position and types it: int first, then
        /// DateTime in one of the listed formats under ru-RU, then null for the text null, else a
        /// string with enclosing single quotes removed.
        /// </summary>
        public static SerializableStringDictionary StringDictionaryBySv(string paramNamesSv, string paramValuesSv)
        {
            var res = new SerializableStringDictionary();

            if (IsStringEmpty(paramNamesSv))
                return res;

            // Spaces are removed from names only; values are split by SplitSV, so a value may
            // contain an escaped comma.
            var paramNames = paramNamesSv.Replace(" ", "").Split(',');
            var values = SplitSV(paramValuesSv);
            var formats = new[] { "dd.MM.yyyy", "yyyyMMdd", "dd.MM.yyyy h:mm:ss", "dd.MM.yyyy HH:mm:ss", "MM.yyyy", "dd.MM.yyyy HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" };

            for (var i = 0; i < paramNamesSv.Split(',').Length; i++)
            {
                var parName = paramNames[i];
                // A name with no matching value gets an empty string; double quotes become single
                // quotes before trimming, so "abc" is finally stored as abc.
                var parValue = (values.Length < i + 1 ? string.Empty : values[i].Replace('"', '\'').Trim());

                if (IsStringEmpty(parName))
                    continue;

                // A repeated name keeps its first value.
                if (res.Keys.Contains(parName))
                    continue;

                if (int.TryParse(parValue, out var intValue))
                    res.Add(parName, intValue);
                else if (DateTime.TryParseExact(parValue, formats, new System.Globalization.CultureInfo("ru-RU"), System.Globalization.DateTimeStyles.None, out var dateValue))
                    res.Add(parName, dateValue);
                else if (IsStringsEqual(parValue, "null"))
                    res.Add(parName, null);
                else
                {
                    parValue = IsStringEmpty(parValue) ? string.Empty : (parValue.StartsWith("'") && parValue.EndsWith("'") ? parValue.Substring(1, parValue.Length - 2) : parValue);
                    res.Add(parName, parValue);
                }
            }
            return res;
        }

        /// <summary>
        /// Replaces CSS keyword font sizes with pixel sizes, from xx-small 10px up to xx-large
        /// 48px; only the exact form with one space after the colon and a trailing semicolon is
        /// matched.
        /// </summary>
        public static string FontSizeAdjust(string html)
        {
            return html.Replace("font-size: xx-small;", "font-size: 10px;")
                .Replace("font-size: x-small;", "font-size: 12px;")
                .Replace("font-size: small;", "font-size: 16px;")
                .Replace("font-size: medium;", "font-size: 18px;")
                .Replace("font-size: large;", "font-size: 24px;")
                .Replace("font-size: x-large;", "font-size: 32px;")
                .Replace("font-size: xx-large;", "font-size: 48px;");
        }

        /// <summary>
        /// Создаёт аргументы команды для источника данных из хранилища сессии по ключу, иначе для текущего источника данных.
        /// </summary>
        public static CommandArguments DataCa(DataSource currentDatasource, string clientId, string key, ISessionStorage sessionStorage)
        {
            if (string.IsNullOrEmpty(key)) return new CommandArguments(currentDatasource);

            // Falls back to the current data source when nothing is stored under the key or the
            // stored item is not a DataSource.
            if (!(sessionStorage.Get(clientId, key) is DataSource storedDataSource)) return new CommandArguments(currentDatasource);
            return new CommandArguments(storedDataSource);
        }

        public static bool IsInRange(string ipAddress, string cidrMask)
        {
            var arr = cidrMask.Split('/');
            var network_prefix = arr[0];
            // With no usable prefix length the default 256 is used; C# masks an int shift count to
            // five bits, so 32-256 shifts by 0, the mask is all ones and the addresses must match
            // exactly.
            var network_length = (arr.Length > 1 && int.TryParse(arr[1], out var res) ? res : 256);

            // Both addresses are read from their first four bytes in machine order;
            // HostToNetworkOrder puts the mask in the same byte order so its bits line up with the
            // address bytes.
            var host_order = BitConverter.ToInt32(IPAddress.Parse(network_prefix).GetAddressBytes(), 0);
            var ip_order = BitConverter.ToInt32(IPAddress.Parse(ipAddress).GetAddressBytes(), 0);

            // Example: /24 shifts -1 left by 8, leaving ones in the top 24 bits, so only the first
            // three octets are compared.
            var netmask_order = IPAddress.HostToNetworkOrder(-1 << (32 - network_length));

            var network1 = host_order & netmask_order;
            var network2 = ip_order & netmask_order;

            return network1 == network2;
        }

        public static string ReplaceCharsForXml(string text)
        {
            // & is replaced first so the ampersands of the entities added afterwards are not
            // escaped again; null and empty text are returned unchanged.
            if (!string.IsNullOrEmpty(text))
                text = text.Replace("&", "&amp;")
                    .Replace("'", "&apos;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
            return text;
        }

        /// <summary>
        /// Copies public readable and writable properties of T, the static type, from source to
        /// target; null source values are never copied, and replace false fills only properties
        /// that are null on target.
        /// </summary>
        public static void CopyValues<T>(T target, T source, bool replace = true)
        {
            var t = typeof(T);
            var properties = t.GetProperties().Where(prop => prop.CanRead && prop.CanWrite);

            foreach (var prop in properties)
            {
                var value = prop.GetValue(source, null);
                var old = prop.GetValue(target, null);
                if (value != null && (replace || old == null)) prop.SetValue(target, value, null);
            }
        }

        /// <summary>
        /// Returns rows whose column equals the value, or an empty array when the column does not
        /// exist.
        /// </summary>
        public static DataRow[] Select(this DataTable dataTable, string columnName, object columnValue)
        {
            var res = Array.Empty<DataRow>();
            if (!dataTable.Columns.Contains(columnName))
                return res;

            // String columns get a quoted filter with single quotes doubled, so it's becomes
            // Col='it''s'; other types insert the value's text unquoted.
            string filter = dataTable.Columns[columnName].DataType == typeof(string)
                ? string.Format("{0}='{1}'", columnName, columnValue?.ToString().Replace("'", "''"))
                : string.Format("{0}={1}", columnName, columnValue);
            return dataTable.Select(filter);

        }
    }
}
