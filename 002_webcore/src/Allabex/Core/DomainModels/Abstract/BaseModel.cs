using Allabex.Core.Data;

namespace Allabex.Core.DomainModels.Abstract
{
    /// <summary>
    /// Модель предметной области, работающая с данными источника.
    /// </summary>
    public abstract class BaseModel
    {
        public DataSource DataSource { get; set; }

        /// <summary>
        /// Аргументы команды к источнику модели с режимом лицензирования приложения.
        /// </summary>
        protected CommandArguments CreateArguments(params object[] arguments)
        {
            return new CommandArguments(DataSource) { Arguments = arguments };
        }
    }
}
