namespace Allabex.Meta.DomainObjects.Adapters.Signature
{
    /// <summary>
    /// Вид подписи: подпись в контейнере (с данными), с сертификатом, со штампом времени, усовершенствованная.
    /// </summary>
    public class SigTypeField
    {
        /// <summary>
        /// Подписанные данные вложены в подпись.
        /// </summary>
        public bool IsContainer { get; set; }

        /// <summary>
        /// Сертификат подписавшего включён в подпись.
        /// </summary>
        public bool CertIncluded { get; set; }

        /// <summary>
        /// Подпись содержит штамп времени.
        /// </summary>
        public bool Timestamped { get; set; }

        /// <summary>
        /// Подпись усовершенствована (CAdES-X Long и т.п.).
        /// </summary>
        public bool Enhanced { get; set; }
    }
}
