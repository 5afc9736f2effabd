using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainModels.BatchLoad;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.Service
{
    /// <summary>
    /// Загрузчик строк списка через адаптер <typeparamref name="TAdapter"/>, сообщающий ход загрузки клиенту
    /// (состояние <see cref="DataLoaderProgressStateTPL{TOutcome}"/> первым элементом массива состояния).
    /// </summary>
    public class DocumentListLoaderTPL<TAdapter> where TAdapter : DocumentListAdapter
    {
        /// <summary>
        /// Загружает строки списка; до и после загрузки сообщает ход через <paramref name="handler"/> (если он есть).
        /// </summary>
        public async Task<DocumentListOutcome> LoadAsync(TAdapter adapter, CommandArguments args, DocumentListIdentifier identifier, PushBackgroundHandler handler,
            CancellationToken cancellationToken = default)
        {
            handler?.ReportProgress(0, new object[] { new DataLoaderProgressStateTPL<DocumentListOutcome> { Message = "Загрузка списка " + identifier?.ObjectCode } });
            var outcome = await adapter.LoadOutcomeAsync(args, identifier, cancellationToken);
            var rows = outcome.Data.Tables.Count > 0 ? outcome.Data.Tables[0].Rows.Count : 0;
            handler?.ReportProgress(100, new object[]
            {
                new DataLoaderProgressStateTPL<DocumentListOutcome> { Message = "Список загружен", AllRowsCount = rows, RowsCount = rows }
            });
            return outcome;
        }
    }
}
