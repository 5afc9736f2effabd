namespace Allabex.WCF.UploadService.Common
{
    /// <summary>
    /// Часть файла: смещение первого байта и содержимое.
    /// </summary>
    public class FilePartContent
    {
        public long BeginByte { get; set; }

        public byte[] Content { get; set; }
    }
}
