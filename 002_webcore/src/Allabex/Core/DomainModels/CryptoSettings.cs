namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Настройки подписи пользователя: фильтры сертификатов, ключ, служба штампов времени, криптопровайдер.
    /// </summary>
    public class CryptoSettings
    {
        /// <summary>
        /// OID назначения, которое должен иметь сертификат.
        /// </summary>
        public string FilterOID { get; set; }

        /// <summary>
        /// Срок действия закрытого ключа (дней).
        /// </summary>
        public int SecretKeyValidity { get; set; }

        /// <summary>
        /// За сколько дней до конца срока действия сертификата предупреждать.
        /// </summary>
        public int NumDaysWarnBeforeCertEnd { get; set; }

        /// <summary>
        /// Идентификатор ключа (сертификата) пользователя.
        /// </summary>
        public string CertId { get; set; }

        /// <summary>
        /// Издатель, которым должен быть выдан сертификат.
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// Адрес службы штампов времени.
        /// </summary>
        public string TspUrl { get; set; }

        /// <summary>
        /// Криптопровайдер модуля подписи.
        /// </summary>
        public string Provider { get; set; }
    }
}
