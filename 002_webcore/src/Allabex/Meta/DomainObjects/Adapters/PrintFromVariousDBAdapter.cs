using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Печать из других баз данных: их список (dbo.various_db) и варианты отчётов в выбранной базе (dbo.report_variant).
    /// </summary>
    public class PrintFromVariousDBAdapter : IAdapter
    {
        /// <summary>
        /// Базы данных, из которых печатается отчёт (все, если отчёт не задан): одна таблица
        /// (link, name, server, database_name, data_source_type, report_code).
        /// </summary>
        public async Task<RelationalOutcome> LoadOutcomeAsync(CommandArguments args, ReportVariantIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var code = string.IsNullOrWhiteSpace(identifier?.SqueryCode) ? null : identifier.SqueryCode.Trim();
            return new RelationalOutcome(await AdapterSql.DataSetAsync(args,
                "SELECT link, name, server, database_name, data_source_type, report_code FROM dbo.various_db " +
                "WHERE $1::varchar IS NULL OR report_code = $1 ORDER BY name, link", cancellationToken, code));
        }

        /// <summary>
        /// Варианты отчёта в базе подключения вызова. Аргументы: [string код запроса, bool печатные формы (макеты)].
        /// </summary>
        public async Task<RelationalOutcome> GetVariantsAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var squeryCode = Convert.ToString(args.Arguments[0]);
            var isMaket = args.Arguments.Length > 1 && args.Arguments[1] is bool maket && maket;
            return new RelationalOutcome(await AdapterSql.DataSetAsync(args,
                "SELECT link, name, is_maket FROM dbo.report_variant WHERE squery_code = $1 AND is_maket = $2 ORDER BY name, link",
                cancellationToken, squeryCode, isMaket));
        }
    }
}
