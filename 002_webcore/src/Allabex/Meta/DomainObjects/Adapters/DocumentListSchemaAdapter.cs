using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Схема списка объекта: столбцы его первой таблицы.
    /// </summary>
    public class DocumentListSchemaAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Загружает столбцы списка объекта. При <see cref="CommandArguments.NeedVerification"/>, если объект
        /// не изменялся позже <see cref="CommandArguments.ModificationTime"/>, — схема без столбцов с признаком
        /// IsNotModified.
        /// </summary>
        /// <exception cref="Allabex.Core.Exceptions.SoftException">Не указан или не найден объект.</exception>
        public virtual async Task<DocumentListSchemaOutcome> LoadOutcomeAsync(CommandArguments args, DocumentSchemaIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var info = await GetObjectAsync(args, identifier?.ObjectCode, cancellationToken);
            var outcome = new DocumentListSchemaOutcome { ObjectCode = info.ObjectCode, Title = info.Name, ModificationTime = info.Modified };
            if (args.NeedVerification && info.Modified <= args.ModificationTime)
            {
                outcome.IsNotModified = true;
                return outcome;
            }

            outcome.ControlSchemas = await ReadColumnsAsync(args, info.ObjectCode, 1, cancellationToken);
            return outcome;
        }
    }
}
