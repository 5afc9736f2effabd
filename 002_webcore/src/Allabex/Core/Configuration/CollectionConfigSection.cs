namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Раздел настроек с коллекцией произвольных настроек "ключ — значение" (подраздел Settings).
    /// </summary>
    public class CollectionConfigSection
    {
        /// <summary>
        /// Произвольные настройки раздела: по отсутствующему ключу возвращается null.
        /// </summary>
        public SettingsCollection Settings { get; set; } = new SettingsCollection();
    }
}
