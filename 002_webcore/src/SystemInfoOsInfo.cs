using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using System.Diagnostics.CodeAnalysis;

namespace web_core
{
    /// <summary>
    /// The fields are only written here and then serialized, so the not-accessed warning is
    /// suppressed.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "NotAccessedField.Global")]
    public class SystemInfoDto
    {
        public string AppName;
        public string Version;

        /// <summary>
        /// Маска настоящей авторизации пользователя (просто является копией маски из общего конфига)
        /// </summary>
        public AuthorizationType AuthorizationMask;
        /// <summary>
        /// Тип настоящей авторизации пользователя (просто является копией типа из общего конфига)
        /// </summary>
        public AuthorizationType AuthorizationType;
        public bool UseAuthorizationService;
        /// <summary>
        /// The timeout and packet size are passed as strings.
        /// </summary>
        public string AjaxConnectTimeout;
        public string PacketSize_IL;
        /// <summary>
        /// Typed object, so any JSON value can be sent.
        /// </summary>
        public object EsiaAuthURL;
        public bool IsEsiaAuthenticated;
        public bool LoginNewsShow;
        public string LoginInfoTxt;
        public bool AllowRecoveryPassword;
        public bool IsRequiredPassword;
        /// <summary>
        /// The storage setting is passed to the client as a string.
        /// </summary>
        public string SessionStorage;
        public PreviewPrimaryImage PreviewPrimaryImage;
        public bool UseAuthenticationService;
        public bool IsAuthenticated;
    }
    
    /// <summary>
    /// Describes the client's platform and browser.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class SystemInfoOSInfoDto
    {
        /// <summary>
        /// Платформа ( ARM, PC, , PAD ). v23
        /// </summary>
        public string Platform;
        /// <summary>
        /// Браузер пользователя
        /// </summary>
        public string Name;
    }
}
