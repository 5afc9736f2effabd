namespace Allabex.Meta.Images
{
    /// <summary>
    /// Настройки файлового хранилища образов документов: адрес службы хранения, учётная запись службы, папка
    /// пользователя в хранилище и проверки сертификата сервера.
    /// </summary>
    public class ImagesSettings
    {
        /// <summary>
        /// Адрес службы хранения файлов.
        /// </summary>
        public string StorageAddress { get; set; }

        /// <summary>
        /// Имя для входа в службу.
        /// </summary>
        public string WsAuthLogin { get; set; }

        /// <summary>
        /// Пароль для входа в службу.
        /// </summary>
        public string WsAuthPassw { get; set; }

        /// <summary>
        /// Пользователь хранилища (папка его файлов).
        /// </summary>
        public string UserPrefix { get; set; }

        /// <summary>
        /// Проверять имя узла в сертификате сервера.
        /// </summary>
        public bool CheckRemoteCertificateHost { get; set; }

        /// <summary>
        /// Проверять отзыв сертификата сервера.
        /// </summary>
        public bool CheckRemoteCertificateRevocationList { get; set; }
    }
}
