namespace Allabex.Core.Storage.Meta
{
    /// <summary>
    /// Имена метаданных объекта хранилища.
    /// </summary>
    public enum StorageMetadataName
    {
        Created,
        Modified,
        Accessed
    }
}
