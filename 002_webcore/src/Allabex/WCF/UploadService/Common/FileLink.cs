namespace Allabex.WCF.UploadService.Common
{
    /// <summary>
    /// Ответ службы на часть файла: путь к файлу в хранилище (после последней части) и число
    /// принятых байт.
    /// </summary>
    public class FileLink
    {
        /// <summary>
        /// Относительный путь файла в хранилище; null, пока файл принят не целиком.
        /// </summary>
        public string RelFilePath { get; set; }

        public long Received { get; set; }

        public bool IsComplete => RelFilePath != null;
    }
}
