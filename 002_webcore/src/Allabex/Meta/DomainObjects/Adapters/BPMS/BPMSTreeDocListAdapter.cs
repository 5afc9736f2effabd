using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters.BPMS
{
    /// <summary>
    /// Список документов объекта бизнес-процесса (дерево BPMS) и конфигурация этого списка
    /// (dbo.bpms_object_config).
    /// </summary>
    public class BPMSTreeDocListAdapter : DocumentListAdapter
    {
        /// <summary>
        /// Параметр объекта списка с GUID объекта бизнес-процесса.
        /// </summary>
        public const string BpmsObjectParameter = "@BpmsObject";

        /// <summary>
        /// Строки списка; для списка объекта бизнес-процесса функция списка получает его GUID в
        /// параметре <see cref="BpmsObjectParameter"/>.
        /// </summary>
        public override Task<DocumentListOutcome> LoadOutcomeAsync(CommandArguments args, DocumentListIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (identifier is BPMSDocumentListIdentifier bpmsIdentifier && !string.IsNullOrEmpty(bpmsIdentifier.BpmsObject))
            {
                identifier.AddObjectParameter(BpmsObjectParameter, bpmsIdentifier.BpmsObject);
            }

            return base.LoadOutcomeAsync(args, identifier, cancellationToken);
        }

        /// <summary>
        /// Строки конфигурации списка объекта (столбцы Config_code, Config_value). Аргументы: GUID объекта,
        /// номер конфигурации.
        /// </summary>
        public async Task<RelationalOutcome> GetObjectConfigAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var bpmsObject = args.Arguments != null && args.Arguments.Length > 0 ? Convert.ToString(args.Arguments[0]) : null;
            var config = args.Arguments != null && args.Arguments.Length > 1 ? Convert.ToInt32(args.Arguments[1]) : 0;
            var data = await DataProvider.GetDataSetAsync(Query(args, bpmsObject ?? string.Empty, config), CommandType.Text,
                @"SELECT config_code AS ""Config_code"", config_value AS ""Config_value""
                    FROM dbo.bpms_object_config
                   WHERE bpms_object = $1 AND config = $2
                   ORDER BY config_code",
                cancellationToken);
            return new RelationalOutcome(data);
        }
    }
}
