namespace Allabex.SMU.DomainObjects.ROI.DataLoader
{
    /// <summary>
    /// Как искать объекты в Росреестр Онлайн.
    /// </summary>
    public enum RoiSearchType
    {
        /// <summary>
        /// По кадастровым номерам.
        /// </summary>
        ByNumbers = 0,

        /// <summary>
        /// По адресу.
        /// </summary>
        ByAddress = 1
    }
}
