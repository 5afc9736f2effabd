using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Схема формы редактирования объекта: столбцы всех его таблиц.
    /// </summary>
    public class DocumentEditSchemaAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Загружает поля формы объекта (столбцы таблиц после первой — под именем "порядок.столбец").
        /// При <see cref="CommandArguments.NeedVerification"/>, если объект не изменялся позже
        /// <see cref="CommandArguments.ModificationTime"/>, — схема без полей с признаком IsNotModified.
        /// </summary>
        /// <exception cref="Allabex.Core.Exceptions.SoftException">Не указан или не найден объект.</exception>
        public virtual async Task<DocumentEditSchemaOutcome> LoadOutcomeAsync(CommandArguments args, DocumentSchemaIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var info = await GetObjectAsync(args, identifier?.ObjectCode, cancellationToken);
            var outcome = new DocumentEditSchemaOutcome { ObjectCode = info.ObjectCode, ModificationTime = info.Modified };
            if (args.NeedVerification && info.Modified <= args.ModificationTime)
            {
                outcome.IsNotModified = true;
                return outcome;
            }

            outcome.ControlSchemas = await ReadColumnsAsync(args, info.ObjectCode, null, cancellationToken);
            return outcome;
        }
    }
}
