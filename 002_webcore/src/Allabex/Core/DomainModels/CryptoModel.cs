using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Настройки подписи (объект настроек NASTR_EDS в dbo.user_nastr): значение пользователя подключения, иначе
    /// системное; сроки ключа и предупреждения — из настроек, иначе из SystemSettings.
    /// </summary>
    public class CryptoModel : BaseModel
    {
        /// <summary>
        /// Код объекта настроек подписи.
        /// </summary>
        public const string SETTINGS_OBJECT = "NASTR_EDS";

        private const string SettingsSql =
            "SELECT upper(sname) AS sname, value FROM dbo.user_nastr " +
            "WHERE upper(obj_code) = upper($1) AND uid IN (0, dbo.user_id(current_user::text)) ORDER BY uid";

        /// <summary>
        /// Настройки подписи пользователя.
        /// </summary>
        public CryptoSettings GetCryptoSettings()
        {
            return GetCryptoSettingsAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Настройки подписи пользователя.
        /// </summary>
        public async Task<CryptoSettings> GetCryptoSettingsAsync(CancellationToken cancellationToken = default)
        {
            var table = await DataProvider.GetDataTableAsync(CreateArguments(SETTINGS_OBJECT), CommandType.Text, SettingsSql, cancellationToken);
            // Rows come system first, so the user's value replaces the system one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in table.Rows)
            {
                values[(string)row["sname"]] = row["value"] as string;
            }

            var config = CustomSettings.Config;
            return new CryptoSettings
            {
                FilterOID = Get(values, "FILTER_OID"),
                Issuer = Get(values, "ISSUER_FILTER"),
                CertId = Get(values, "CERT_ID"),
                TspUrl = Get(values, "TSP_URL"),
                Provider = Get(values, "PROVIDER"),
                SecretKeyValidity = int.TryParse(Get(values, "SECRET_KEY_VALIDITY"), out var validity) ? validity : config?.SecretKeyValidity ?? 0,
                NumDaysWarnBeforeCertEnd = int.TryParse(Get(values, "NUM_DAYS_WARN_BEFORE_CERT_END"), out var days) ? days : config?.NumDaysWarnBeforeCertEnd ?? 0
            };
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
    }
}
