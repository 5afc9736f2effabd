namespace Allabex.WCF.UploadService.Common
{
    /// <summary>
    /// Передаваемый файл: имя и размер в байтах.
    /// </summary>
    public class TransferFileInfo
    {
        public string FileName { get; set; }

        public long Size { get; set; }
    }
}
