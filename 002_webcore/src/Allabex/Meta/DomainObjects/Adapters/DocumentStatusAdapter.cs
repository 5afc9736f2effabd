using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// История состояний документов (dbo.document_status_history).
    /// </summary>
    public class DocumentStatusAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Переходы документов объекта из состояния в состояние по ссылкам и коду состояния идентификатора, по
        /// документам и по времени: ссылка, код и имя состояния, когда и кем оно установлено, примечание.
        /// </summary>
        /// <exception cref="SoftException">Не указан код объекта.</exception>
        public virtual async Task<RelationalOutcome> GetHistoryAsync(CommandArguments args, DocumentStatusIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(identifier?.ObjectCode))
            {
                throw new SoftException("Не указан код объекта.");
            }

            var data = await DataProvider.GetDataSetAsync(
                Query(args, identifier.ObjectCode.Trim(), identifier.Links?.ToArray(), string.IsNullOrWhiteSpace(identifier.StatusCode) ? null : identifier.StatusCode.Trim()),
                CommandType.Text,
                "SELECT link, status_code, status_name, changed_at, changed_by, note FROM dbo.document_status_history " +
                "WHERE upper(obj_code) = upper($1) AND ($2::text[] IS NULL OR link = ANY ($2)) AND ($3::text IS NULL OR status_code = $3) " +
                "ORDER BY link, changed_at, id",
                cancellationToken);
            return new RelationalOutcome(data);
        }
    }
}
