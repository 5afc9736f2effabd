/*
 * Loads the whole analytic sign catalog, plus the signs set on a given object's documents. Both
 * come back as two named tables ("signs" and "docs") in one new DataSet, wrapped in a
 * RelationalOutcome.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Аналитические признаки документов (dbo.analytic_sign, dbo.analytic_sign_doc).
    /// </summary>
    public class AnalyticSignsAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Таблица "signs" — все признаки (code, name, color); таблица "docs" — признаки документов
        /// (link, sign_code, name, note, set_by, set_time).
        /// </summary>
        /// <exception cref="SoftException">Не указан объект.</exception>
        public virtual async Task<RelationalOutcome> LoadOutcomeAsync(CommandArguments args, AnalyticSignsIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // A null identifier or a blank object code fails as a SoftException before any query
            // runs.
            if (string.IsNullOrWhiteSpace(identifier?.ObjectCode))
            {
                throw new SoftException("Не указан код объекта.");
            }

            var signs = await SelectAsync(args, "SELECT code, name, color FROM dbo.analytic_sign ORDER BY code", cancellationToken);
            signs.TableName = "signs";
            // The object code is trimmed and compared case-insensitively. Links are sent as a text
            // array; null Links become an empty array, which matches no documents.
            var docs = await SelectAsync(args,
                "SELECT d.link, d.sign_code, s.name, d.note, d.set_by, d.set_time FROM dbo.analytic_sign_doc d JOIN dbo.analytic_sign s ON s.code = d.sign_code " +
                "WHERE upper(d.obj_code) = upper($1) AND d.link = ANY ($2::text[]) ORDER BY d.link, d.sign_code",
                cancellationToken, identifier.ObjectCode.Trim(), (identifier.Links ?? new List<string>()).ToArray());
            docs.TableName = "docs";
            // Each table is detached from the DataSet that holds it, because a DataTable can
            // belong to only one DataSet. Both then go into a fresh set under the names set above.
            signs.DataSet?.Tables.Remove(signs);
            docs.DataSet?.Tables.Remove(docs);
            var data = new DataSet();
            data.Tables.Add(signs);
            data.Tables.Add(docs);
            return new RelationalOutcome(data);
        }
    }
}
