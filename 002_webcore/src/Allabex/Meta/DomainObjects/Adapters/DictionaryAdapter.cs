using System.Threading;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Справочник: список объекта-справочника.
    /// </summary>
    public class DictionaryAdapter : DocumentListAdapter
    {
        /// <summary>
        /// Проверяет имя процедуры справочника FilterData.SPName: вид dbo.имя и наличие функции в схеме dbo.
        /// </summary>
        /// <returns>Имя функции (dbo.имя в нижнем регистре).</returns>
        /// <exception cref="Allabex.Core.Exceptions.SoftException">Имя недопустимо или функции нет.</exception>
        public static string AssertSpName(CommandArguments args, DictionaryIdentifier identifier)
        {
            return AssertProcedureAsync(args, identifier?.FilterData?.SPName, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
