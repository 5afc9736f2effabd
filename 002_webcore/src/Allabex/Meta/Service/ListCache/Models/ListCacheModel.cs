namespace Allabex.Meta.Service.ListCache.Models
{
    /// <summary>
    /// Модель кэша списков, общая для приложения.
    /// </summary>
    public class ListCacheModel
    {
    }
}
