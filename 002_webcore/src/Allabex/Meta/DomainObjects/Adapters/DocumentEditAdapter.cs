using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Загрузка документа для редактирования. Объекты со своими таблицами (маршруты бизнес-процессов и
    /// другие) загружают его в своих наследниках.
    /// </summary>
    public class DocumentEditAdapter : IAdapter
    {
        /// <summary>
        /// Документ для редактирования.
        /// </summary>
        /// <exception cref="SoftException">Объект не загружается этим адаптером.</exception>
        public virtual Task<DocumentEditOutcome> LoadOutcomeAsync(CommandArguments args, DocumentEditIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            throw new SoftException($"Объект {identifier.ObjectCode} не открывается для редактирования.");
        }
    }
}
