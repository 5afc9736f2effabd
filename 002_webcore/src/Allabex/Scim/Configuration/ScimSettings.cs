namespace Allabex.Scim.Configuration
{
    /// <summary>
    /// Настройки SCIM (раздел Scim).
    /// </summary>
    public class ScimSettings
    {
        public string Url { get; set; }
    }
}
