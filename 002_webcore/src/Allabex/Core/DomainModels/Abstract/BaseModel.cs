using Allabex.Core.Data;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Core.DomainModels.Abstract
{
    /// <summary>
    /// Модель предметной области, работающая с данными источника.
    /// </summary>
    public abstract class BaseModel
    {
        public DataSource DataSource { get; set; }

        /// <summary>
        /// Ключ модели.
        /// </summary>
        public ModelKey Key { get; set; }

        /// <summary>
        /// Идентификатор результата, который загружает модель.
        /// </summary>
        public IOutcomeIdentifier OutcomeIdentifier { get; set; }

        /// <summary>
        /// Аргументы команды к источнику модели с режимом лицензирования приложения.
        /// </summary>
        protected CommandArguments CreateArguments(params object[] arguments)
        {
            return new CommandArguments(DataSource) { Arguments = arguments };
        }
    }
}
