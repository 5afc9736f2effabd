using System;
using Allabex.Core.Storage.Settings;

namespace Allabex.Core.DomainModels.Storage
{
    /// <summary>
    /// Хранилища сведений о результатах запросов, создаваемые фабрикой по умолчанию.
    /// </summary>
    public static class OutcomeInfoStorage
    {
        private static Func<Type, StorageSettings, object> s_defaultStorageFactory;

        /// <summary>
        /// Задаёт фабрику, которая создаёт хранилище заданного типа с параметрами.
        /// </summary>
        public static void RegisterDefaultStorageFactory(Func<Type, StorageSettings, object> factory)
        {
            s_defaultStorageFactory = factory;
        }

        /// <summary>
        /// Создаёт хранилище через зарегистрированную фабрику.
        /// </summary>
        public static object CreateStorage(Type storageType, StorageSettings storageSettings)
        {
            return s_defaultStorageFactory?.Invoke(storageType, storageSettings);
        }
    }

    /// <summary>
    /// Ключ модели в хранилище.
    /// </summary>
    public class ModelKey : Allabex.Core.Storage.IStorageKey
    {
    }
}
