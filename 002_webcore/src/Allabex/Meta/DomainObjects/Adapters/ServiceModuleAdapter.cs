using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Сервисные режимы объектов (dbo.service_mode): функция режима
    /// proc(p_links text[], p_dict_links text[], p_params jsonb) выполняется над выбранными записями.
    /// </summary>
    public class ServiceModuleAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Выполняет режим над ссылками <see cref="ServiceModuleIdentifier.Links"/> (или ссылками из
        /// <see cref="ServiceModuleIdentifier.Values"/>) и ссылками справочника. Параметры режима — параметры
        /// объекта и @TableLinks. Возвращает протокол (HTML) и строки, которые вернула функция режима.
        /// </summary>
        /// <exception cref="SoftException">Не указан объект или режим, режим не найден.</exception>
        public virtual async Task<HtmlResult> ServiceModuleAsync(CommandArguments args, ServiceModuleIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(identifier?.ObjectCode) || string.IsNullOrWhiteSpace(identifier.Mode))
            {
                throw new SoftException("Не указан объект или сервисный режим.");
            }

            var modes = await SelectAsync(args,
                "SELECT name, proc FROM dbo.service_mode WHERE upper(obj_code) = upper($1) AND upper(mode_code) = upper($2)",
                cancellationToken, identifier.ObjectCode.Trim(), identifier.Mode.Trim());
            if (modes.Rows.Count == 0)
            {
                throw new SoftException($"Сервисный режим {identifier.Mode} объекта {identifier.ObjectCode} не найден.");
            }

            var name = (string)modes.Rows[0]["name"];
            var procedure = await AssertProcedureAsync(args, (string)modes.Rows[0]["proc"], cancellationToken);

            var links = identifier.Links != null && identifier.Links.Count > 0
                ? identifier.Links
                : identifier.Values?.Where(value => value != null && value.Length > 0).Select(value => value[value.Length - 1]).ToList() ?? new List<string>();
            var parameters = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(identifier.TableLinks))
            {
                parameters["@TableLinks"] = identifier.TableLinks;
            }

            var data = await DataProvider.GetDataSetAsync(
                Query(args, links.ToArray(), (identifier.DictLinks ?? new List<string>()).ToArray(), ToJsonParameters(identifier.ObjectParameters, parameters)),
                CommandType.Text, $"SELECT * FROM {procedure}($1::text[], $2::text[], $3::jsonb)", cancellationToken);
            var rows = data.Tables.Count > 0 ? data.Tables[0].Rows.Count : 0;

            return new HtmlResult($"<p>{WebUtility.HtmlEncode(name)}: записей {links.Count}, строк результата {rows}.</p>", 0) { Data = data };
        }
    }
}
