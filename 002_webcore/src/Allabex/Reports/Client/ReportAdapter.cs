using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.ReportManager.Enums;

namespace Allabex.Reports.Client
{
    /// <summary>
    /// Настройки печати отчётов из базы данных.
    /// </summary>
    public class ReportAdapter : IAdapter
    {
        /// <summary>
        /// Объект и имя настройки режима печати в USER_NASTR.
        /// </summary>
        public const string SETTINGS_OBJECT = "REPORTS_SERVICE";
        public const string PRINT_MODE_SETTING = "PRINT_MODE";

        /// <summary>
        /// Текст запроса: значение пользователя перекрывает системное (uid 0).
        /// </summary>
        private const string SELECT_SETTING =
            "SELECT value FROM dbo.user_nastr WHERE obj_code = $1 AND sname = $2 AND uid IN (0, coalesce(dbo.user_id(current_user), 0)) ORDER BY uid DESC LIMIT 1";

        /// <summary>
        /// Настройки сервиса отчётов: режим печати из настройки PRINT_MODE объекта REPORTS_SERVICE
        /// (имя значения <see cref="PrintMode"/>); без настройки — печать в клиенте.
        /// </summary>
        public async Task<ReportsServiceSettings> GetReportsServiceSettingsAsync(CommandArguments args, CancellationToken cancellationToken)
        {
            var query = new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = new object[] { SETTINGS_OBJECT, PRINT_MODE_SETTING } };
            var value = Convert.ToString(await DataProvider.ExecuteScalarAsync(query, CommandType.Text, SELECT_SETTING, cancellationToken));

            return new ReportsServiceSettings
            {
                Mode = Enum.TryParse(value, true, out PrintMode mode) ? mode : PrintMode.Client
            };
        }
    }
}
