/*
 * Abstract base for object storages, declaring synchronous and asynchronous pairs for get, put,
 * remove, clear and metadata access, plus key search. Reads and writes take any IStorageKey and
 * return untyped objects, while ModifyKey, FindAll, FindKey and FindFirst work with the typed key
 * TKey. The only state held here is StorageSettings; every storage operation is left to
 * subclasses.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Allabex.Core.Storage.Meta;
using Allabex.Core.Storage.Settings;

namespace Allabex.Core.Storage.Base
{
    /// <summary>
    /// Хранилище объектов по ключу с метаданными и поиском ключей.
    /// </summary>
    public abstract class ObjectStorage<TKey, TObject> where TKey : class, IStorageKey where TObject : class
    {
        /// <summary>
        /// Leaves StorageSettings null, so subclasses built this way must not rely on settings.
        /// </summary>
        protected ObjectStorage()
        {
        }

        protected ObjectStorage(StorageSettings storageSettings)
        {
            // The property has no setter, so the settings can be set only by this constructor.
            StorageSettings = storageSettings;
        }

        public StorageSettings StorageSettings { get; }

        public abstract object Get(IStorageKey key);

        public abstract Task<object> GetAsync(IStorageKey key);

        public abstract void Put(IStorageKey key, object obj);

        public abstract Task PutAsync(IStorageKey key, object obj);

        public abstract void Remove(IStorageKey key);

        public abstract Task RemoveAsync(IStorageKey key);

        /// <summary>
        /// Which keys are cleared is decided by the policy; user name, session and desktop are
        /// optional and default to null.
        /// </summary>
        public abstract void Clear(IStorageIsolationPolicy policy, IStorageKey isolationKey, string userName = null, string sessionId = null, string sessionDesktopId = null);

        public abstract Task ClearAsync(IStorageIsolationPolicy policy, IStorageKey isolationKey, string userName = null, string sessionId = null, string sessionDesktopId = null);

        public abstract bool ContainsKey(IStorageKey key);

        public abstract void TouchKey(IStorageKey key);

        public abstract void PutMetadata(IStorageKey key, StorageMetadataName name, object obj);

        public abstract Task PutMetadataAsync(IStorageKey key, StorageMetadataName name, object obj);

        public abstract object GetMetadata(IStorageKey key, StorageMetadataName name);

        public abstract Task<object> GetMetadataAsync(IStorageKey key, StorageMetadataName name);

        /// <summary>
        /// The modifier receives the current key and returns the new key.
        /// </summary>
        public abstract TKey ModifyKey(TKey originalKey, StorageKeyModifier<TKey> modifier);

        /// <summary>
        /// Search criteria are predicates applied to typed keys; FindAll returns the matching keys
        /// as a read-only collection.
        /// </summary>
        public abstract ReadOnlyCollection<TKey> FindAll(StorageSearchCriteria<TKey> searchCriteria);

        public abstract TKey FindKey(StorageSearchCriteria<TKey> searchCriteria);

        /// <summary>
        /// Unlike FindKey, returns the key together with its stored object.
        /// </summary>
        public abstract StorageItem<TKey, TObject> FindFirst(StorageSearchCriteria<TKey> searchCriteria);
    }

    /// <summary>
    /// Изменение ключа хранилища.
    /// </summary>
    public delegate TKey StorageKeyModifier<TKey>(TKey key);

    /// <summary>
    /// Условие поиска ключей хранилища.
    /// </summary>
    public delegate bool StorageSearchCriteria<TKey>(TKey key);

    /// <summary>
    /// Ключ и объект хранилища.
    /// </summary>
    public class StorageItem<TKey, TObject>
    {
        public TKey Key { get; set; }

        public TObject Object { get; set; }
    }

    /// <summary>
    /// Правило, по которому очистка хранилища выбирает ключи.
    /// </summary>
    public interface IStorageIsolationPolicy
    {
    }
}
