using Allabex.Core.Data;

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
    }
}
