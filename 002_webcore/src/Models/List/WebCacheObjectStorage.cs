/*
 * Provides an ObjectStorage for list-cache objects that holds nothing: writes, removals, clears
 * and key touches return without effect, and every lookup reports absence. Get and the metadata
 * reads return null, ContainsKey returns false, FindAll returns an empty read-only collection, and
 * the key lookups return default. Code using it sees each read as a cache miss.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Allabex.Core.Storage;
using Allabex.Core.Storage.Base;
using Allabex.Core.Storage.Meta;
using Allabex.Core.Storage.Settings;
using Allabex.Meta.Service.ListCache.Models;

namespace web_core.Models.List;

public class WebCacheObjectStorage<TKey, TObject> : ObjectStorage<TKey, TObject> where TKey : class, IStorageKey where TObject : class
{
    private readonly ListCacheModel m_listCacheModel;

    /// <summary>
    /// Leaves m_listCacheModel null and relies on the base parameterless constructor, so subclasses
    /// can be built without storage settings.
    /// </summary>
    protected WebCacheObjectStorage()
    {
    }

    public WebCacheObjectStorage(StorageSettings storageSettings, ListCacheModel listCacheModel) : base(storageSettings)
    {
        m_listCacheModel = listCacheModel;
    }

    public override object? Get(IStorageKey key)
    {
        return null;
    }
    
    /// <summary>
    /// The async variants finish through Task.FromResult or Task.CompletedTask, so awaiting them
    /// completes synchronously.
    /// </summary>
    public override async Task<object?> GetAsync(IStorageKey key)
    {
        return await Task.FromResult<object?>(null);
    }

    public override void Put(IStorageKey key, object obj)
    {
    }
    
    public override async Task PutAsync(IStorageKey key, object obj)
    {
        await Task.CompletedTask;
    }

    public override void Remove(IStorageKey key)
    {
    }
    
    public override async Task RemoveAsync(IStorageKey key)
    {
        await Task.CompletedTask;
    }

    public override void Clear(IStorageIsolationPolicy policy, IStorageKey isolationKey, string userName = null,
        string sessionId = null,
        string sessionDesktopId = null)
    {
    }
    
    public override async Task ClearAsync(IStorageIsolationPolicy policy, IStorageKey isolationKey, string userName = null,
        string sessionId = null,
        string sessionDesktopId = null)
    {
        await Task.CompletedTask;
    }

    public override bool ContainsKey(IStorageKey key)
    {
        return false;
    }

    public override void TouchKey(IStorageKey key)
    {
    }
    
    public override void PutMetadata(IStorageKey key, StorageMetadataName name, object obj)
    {
    }

    public override async Task PutMetadataAsync(IStorageKey key, StorageMetadataName name, object obj)
    {
        await Task.CompletedTask;

    }

    public override object GetMetadata(IStorageKey key, StorageMetadataName name)
    {
        return null;

    }

    public override async Task<object?> GetMetadataAsync(IStorageKey key, StorageMetadataName name)
    {
        return await Task.FromResult<object?>(null);
    }

    /// <summary>
    /// Ignores the modifier and returns default, which is null because TKey is constrained to a
    /// class.
    /// </summary>
    public override TKey ModifyKey(TKey originalKey, StorageKeyModifier<TKey> modifier) => default;

    /// <summary>
    /// A new empty list on each call, so callers can enumerate the result without a null check.
    /// </summary>
    public override ReadOnlyCollection<TKey> FindAll(StorageSearchCriteria<TKey> searchCriteria)
    {
        return new ReadOnlyCollection<TKey>(new List<TKey>());
    }

    public override TKey FindKey(StorageSearchCriteria<TKey> searchCriteria)
    {
        return default;
    }

    public override StorageItem<TKey, TObject> FindFirst(StorageSearchCriteria<TKey> searchCriteria)
    {
        return null;
    }
}
