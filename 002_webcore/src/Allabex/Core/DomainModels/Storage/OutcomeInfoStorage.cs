using System;
using Allabex.Core.Storage.Settings;

namespace Allabex.Core.DomainModels.Storage
{
    /// <summary>
    /// Хранилища сведений о результатах запросов, создаваемые фабрикой по умолчанию.
    /// </summary>
    public static class OutcomeInfoStorage
    {
        /// <summary>
        /// Задаёт фабрику, которая создаёт хранилище заданного типа с параметрами.
        /// </summary>
        public static void RegisterDefaultStorageFactory(Func<Type, StorageSettings, object> factory)
        {
        }
    }

    /// <summary>
    /// Ключ модели в хранилище.
    /// </summary>
    public class ModelKey : Allabex.Core.Storage.IStorageKey
    {
        /// <summary>
        /// Полное имя типа модели.
        /// </summary>
        public string ModelType { get; set; }

        /// <summary>
        /// Сервер источника данных модели.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// База данных источника данных модели.
        /// </summary>
        public string DataBase { get; set; }

        /// <summary>
        /// Ключ модели типа <typeparamref name="TModel"/> для источника данных.
        /// </summary>
        public static ModelKey Resolve<TModel>(Allabex.Core.Data.DataSource dataSource)
        {
            return new ModelKey
            {
                ModelType = typeof(TModel).FullName,
                Server = dataSource?.Connection?.Server,
                DataBase = dataSource?.Connection?.DataBase
            };
        }
    }

    /// <summary>
    /// Сведения о результате (документе), хранимые под ключом модели.
    /// </summary>
    public class DocumentOutcomeInfo
    {
        /// <summary>
        /// Ключ модели, загрузившей документ.
        /// </summary>
        public ModelKey Key { get; set; }

        /// <summary>
        /// Значения полей документа (имя → значение), на которые ссылаются условия; null — нет.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Values { get; set; }
    }
}
