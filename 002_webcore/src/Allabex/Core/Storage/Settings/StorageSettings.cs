namespace Allabex.Core.Storage.Settings
{
    /// <summary>
    /// Параметры хранилища объектов.
    /// </summary>
    public class StorageSettings
    {
        public string Name { get; set; }
    }
}
