using Allabex.Core.Data;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Core.DomainModels.Abstract
{
    /// <summary>
    /// Выдаёт модель, привязанную к источнику данных.
    /// </summary>
    public class ModelProvider<TModel> where TModel : BaseModel, new()
    {
        public TModel ResolveModel(DataSource dataSource)
        {
            return SimpleModelProvider.ResolveModel<TModel>(dataSource);
        }
    }

    /// <summary>
    /// Выдаёт модель, привязанную к источнику данных, без контейнера.
    /// </summary>
    public static class SimpleModelProvider
    {
        public static TModel ResolveModel<TModel>(DataSource dataSource) where TModel : BaseModel, new()
        {
            return new TModel { DataSource = dataSource };
        }

        /// <summary>
        /// Модель для источника данных с ключом (null — ключ типа модели для источника) и
        /// идентификатором результата, который она загружает.
        /// </summary>
        public static TModel ResolveModel<TModel>(DataSource dataSource, ModelKey key, IOutcomeIdentifier identifier) where TModel : BaseModel, new()
        {
            return new TModel { DataSource = dataSource, Key = key ?? ModelKey.Resolve<TModel>(dataSource), OutcomeIdentifier = identifier };
        }
    }
}
