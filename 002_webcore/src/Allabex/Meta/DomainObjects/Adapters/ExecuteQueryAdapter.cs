/*
 * Runs an object's named query from dbo.meta_query. It finds the row by object and query code,
 * vets its function name with AssertProcedureAsync, then calls that function with the identifier's
 * links as text[] and a jsonb built from the object parameters plus @ObjCode. It returns the rows
 * together with a schema built from the first result table.
 */
using System.Collections.Generic;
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
    /// Запросы метаданных объектов (dbo.meta_query): функция запроса proc(p_links text[], p_params jsonb).
    /// </summary>
    public class ExecuteQueryAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Выполняет запрос объекта над ссылками идентификатора (null — над всеми документами); функция получает
        /// параметры объекта и @ObjCode. Возвращает её строки и их столбцы.
        /// </summary>
        /// <exception cref="SoftException">Не указан объект или запрос, запрос не найден.</exception>
        public virtual async Task<DocumentListOutcome> LoadOutcomeAsync(CommandArguments args, ExecuteQueryIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // The null-conditional makes a null identifier fail the first check, so QueryCode is
            // read only when identifier exists.
            if (string.IsNullOrWhiteSpace(identifier?.ObjectCode) || string.IsNullOrWhiteSpace(identifier.QueryCode))
            {
                throw new SoftException("Не указан объект или запрос.");
            }

            // Codes are trimmed and compared through upper(), so " q1 " matches "Q1".
            var queries = await SelectAsync(args,
                "SELECT obj_code, proc FROM dbo.meta_query WHERE upper(obj_code) = upper($1) AND upper(query_code) = upper($2)",
                cancellationToken, identifier.ObjectCode.Trim(), identifier.QueryCode.Trim());
            if (queries.Rows.Count == 0)
            {
                throw new SoftException($"Запрос {identifier.QueryCode} объекта {identifier.ObjectCode} не найден.");
            }

            // Only the first matching row is used. The function name is spliced into the SQL text
            // because it cannot be a bound parameter.
            var procedure = await AssertProcedureAsync(args, (string)queries.Rows[0]["proc"], cancellationToken);
            // @ObjCode carries the spelling stored in meta_query, not the caller's.
            var parameters = new Dictionary<string, object> { ["@ObjCode"] = (string)queries.Rows[0]["obj_code"] };
            var data = await DataProvider.GetDataSetAsync(
                Query(args, identifier.Links?.ToArray(), ToJsonParameters(identifier.ObjectParameters, parameters)),
                CommandType.Text, $"SELECT * FROM {procedure}($1::text[], $2::jsonb)", cancellationToken);
            // If the function returned no result set, an empty "Table" is added so BuildSchema
            // always has a table to read.
            var table = data.Tables.Count > 0 ? data.Tables[0] : data.Tables.Add("Table");

            return new DocumentListOutcome
            {
                Data = data,
                ObjectCode = identifier.ObjectCode,
                Schema = BuildSchema(table)
            };
        }
    }
}
