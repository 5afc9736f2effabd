namespace Allabex.Core.Storage
{
    /// <summary>
    /// Ключ объекта в хранилище.
    /// </summary>
    public interface IStorageKey
    {
    }
}
