/*
 * Builds the settings of one metadata object: its description, its user_nastr properties, and its
 * table aliases. For each property name the session user's own value wins over the system value
 * (uid 0). An unknown code yields null. An object that has not changed under verification yields
 * only a not-modified marker, and both the property and the alias queries are skipped.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Настройки объекта: описание объекта, его свойства из USER_NASTR (значения пользователя поверх
    /// системных, uid 0) и псевдонимы таблиц.
    /// </summary>
    public class DocumentSettingsAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Загружает настройки объекта. Для неизвестного объекта — null. При
        /// <see cref="CommandArguments.NeedVerification"/>, если объект не изменялся позже
        /// <see cref="CommandArguments.ModificationTime"/>, — настройки без свойств с признаком IsNotModified.
        /// </summary>
        public virtual async Task<DocumentSettingsOutcome> LoadOutcomeAsync(CommandArguments args, DocumentSchemaIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // ReadObjectAsync returns null for a blank or unknown code instead of throwing, which
            // is why this method can answer null.
            var info = await ReadObjectAsync(args, identifier?.ObjectCode, cancellationToken);
            if (info == null)
            {
                return null;
            }

            // Equal times count as unchanged, so a client that already holds exactly info.Modified
            // gets no properties.
            if (args.NeedVerification && info.Modified <= args.ModificationTime)
            {
                return new DocumentSettingsOutcome { ObjectCode = info.ObjectCode, ModificationTime = info.Modified, IsNotModified = true };
            }

            // DISTINCT ON keeps the first row per sname under ORDER BY sname, uid DESC, which is
            // the row with the larger uid. That is the user's own value whenever the user's id is
            // above 0, and otherwise the system value.
            var table = await SelectAsync(args,
                "SELECT DISTINCT ON (sname) sname, value FROM dbo.user_nastr WHERE obj_code = $1 AND (uid = 0 OR uid = dbo.user_id(session_user::text)) ORDER BY sname, uid DESC",
                cancellationToken, info.ObjectCode);
            var properties = new SerializableDictionary<string, string>();
            foreach (DataRow row in table.Rows)
            {
                // A NULL value becomes a null entry, and names keep the case stored in the table.
                properties[(string)row["sname"]] = row["value"] as string;
            }

            return new DocumentSettingsOutcome
            {
                ObjectCode = info.ObjectCode,
                Title = info.Name,
                ModificationTime = info.Modified,
                Properties = properties,
                CloseCode = info.CloseCode,
                CloseCodeUnique = info.CloseCodeUnique,
                ObjectAliases = await ReadAliasesAsync(args, info.ObjectCode, cancellationToken),
                ObjectInitEditMethod = info.InitEditMethod
            };
        }
    }
}
