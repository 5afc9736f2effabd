using Allabex.Core.Collections;

namespace App_Code.WebSigner
{
    /// <summary>
    /// Настройки подписания, которые сервер передаёт клиенту подписи и получает от него обратно:
    /// что подписывается (объект, ссылки, параметры чтения и записи) и какими сертификатами.
    /// </summary>
    public class SignerSettings
    {
        /// <summary>
        /// Код объекта подписываемых документов.
        /// </summary>
        public string ObjCode { get; set; }

        /// <summary>
        /// Ссылки документов через запятую ("98,6360").
        /// </summary>
        public string Links { get; set; }

        /// <summary>
        /// Параметры процедуры данных для подписи.
        /// </summary>
        public SerializableStringDictionary ObjParamsForGetData { get; set; }

        /// <summary>
        /// Параметры записи подписей.
        /// </summary>
        public SerializableStringDictionary ObjParamsForSave { get; set; }

        /// <summary>
        /// Срок действия закрытого ключа (дней).
        /// </summary>
        public int SecretKeyValidity { get; set; }

        /// <summary>
        /// За сколько дней до конца срока действия сертификата предупреждать.
        /// </summary>
        public int NumDaysWarnBeforeCertEnd { get; set; }

        /// <summary>
        /// OID назначения (расширенного использования ключа), которое должен иметь сертификат.
        /// </summary>
        public string FilterOid { get; set; }

        /// <summary>
        /// Издатель, которым выдан сертификат.
        /// </summary>
        public string IssuerFilter { get; set; }

        /// <summary>
        /// Идентификатор ключа (сертификата) пользователя из его настроек.
        /// </summary>
        public string NastrKeyId { get; set; }

        /// <summary>
        /// Адрес службы штампов времени.
        /// </summary>
        public string TspUrl { get; set; }

        /// <summary>
        /// Идентификатор сеанса подписания.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Таблица документов объекта (настройка SQL_TABLE_NAME).
        /// </summary>
        public string SqlTable { get; set; }

        /// <summary>
        /// Параметр модуля подписи клиента: криптопровайдер.
        /// </summary>
        public string ParamToOcx { get; set; }
    }
}
