namespace Allabex.Core.Security
{
    /// <summary>
    /// Виды служб, к которым обращается платформа.
    /// </summary>
    public enum ServiceType
    {
        Default
    }
}
