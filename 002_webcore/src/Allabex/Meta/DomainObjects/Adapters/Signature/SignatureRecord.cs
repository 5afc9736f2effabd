using System;

namespace Allabex.Meta.DomainObjects.Adapters.Signature
{
    /// <summary>
    /// Подпись одного подписанного элемента (текста документа или файла) для записи в базу.
    /// </summary>
    public class SignatureRecord
    {
        /// <summary>
        /// Идентификатор подписанного элемента.
        /// </summary>
        public Guid Item { get; set; }

        /// <summary>
        /// Подпись в base64.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// Подписанные данные: текст документа или SignedInfo документа XML; для файла — null.
        /// </summary>
        public string SignedData { get; set; }

        /// <summary>
        /// Вид SignedInfo документа XML; null для текстов и файлов.
        /// </summary>
        public string SignedInfoType { get; set; }

        /// <summary>
        /// Хэш подписанных данных (base64), если он известен.
        /// </summary>
        public string Hash { get; set; }

        public string CertSerial { get; set; }

        public string CertSubject { get; set; }

        public string CertIssuer { get; set; }

        public DateTime? NotBefore { get; set; }

        public DateTime? NotAfter { get; set; }

        /// <summary>
        /// Вид подписи.
        /// </summary>
        public SigTypeField SigType { get; set; } = new SigTypeField();

        /// <summary>
        /// Уровень подписи (CAdES-BES, CAdES-T, ...).
        /// </summary>
        public string Level { get; set; }
    }
}
