namespace Allabex.Core.DomainObjects.ReportManager
{
    /// <summary>
    /// Файл результата печати для сохранения.
    /// </summary>
    public class FileInfoCorrBcorr
    {
        public string FileName { get; set; }
    }
}
