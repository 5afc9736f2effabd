/*
 * Reads the file storage settings from the dbo.user_nastr rows of the NASTR_IMAGES object for uid
 * 0 and for the connection's current user, and maps the known setting names onto an ImagesSettings
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Utils;
using Allabex.Meta.Images;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Образы (файлы) документов: настройки файлового хранилища (объект настроек NASTR_IMAGES в dbo.user_nastr).
    /// </summary>
    public class ImagesListAdapter : IAdapter
    {
        /// <summary>
        /// Код объекта настроек хранилища.
        /// </summary>
        public const string SETTINGS_OBJECT = "NASTR_IMAGES";

        /// <summary>
        /// Names are upper-cased in SQL and the dictionary compares case-insensitively, so the
        /// lookups below find a name whatever its stored case.
        /// </summary>
        private const string SettingsSql =
            "SELECT upper(sname) AS sname, value FROM dbo.user_nastr " +
            "WHERE upper(obj_code) = upper($1) AND uid IN (0, dbo.user_id(current_user::text)) ORDER BY uid";

        /// <summary>
        /// Настройки хранилища пользователя подключения (его значения, иначе системные).
        /// </summary>
        public virtual async Task<ImagesSettings> GetSettingsAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // A fresh argument set carries only the connection settings, the licensing mode and
            // the object code as $1, so the caller's own Arguments never reach this query.
            var query = new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = new object[] { SETTINGS_OBJECT } };
            var table = await DataProvider.GetDataTableAsync(query, CommandType.Text, SettingsSql, cancellationToken);
            // Rows come system first, so the user's value replaces the system one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in table.Rows)
            {
                values[(string)row["sname"]] = row["value"] as string;
            }

            return new ImagesSettings
            {
                StorageAddress = Get(values, "STORAGE_ADDRESS"),
                WsAuthLogin = Get(values, "WS_AUTH_LOGIN"),
                WsAuthPassw = Get(values, "WS_AUTH_PASSW"),
                UserPrefix = Get(values, "USER_PREFIX"),
                CheckRemoteCertificateHost = Get(values, "CHECK_REMOTE_CERT_HOST").IsTrueString(),
                CheckRemoteCertificateRevocationList = Get(values, "CHECK_REMOTE_CERT_CRL").IsTrueString()
            };
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            // A missing, empty or whitespace-only value becomes null, and other values are
            // trimmed. A blank user value still replaces the system value in the dictionary, so
            // that setting reads as null.
            return values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
    }
}
