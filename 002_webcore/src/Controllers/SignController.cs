using Allabex.Meta.Service;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using web_core.Models;
using web_core.Models.WebSigner;
using Allabex.WCF.UploadService.Common;
using Allabex.Core.Configuration;
using System.Threading.Tasks;
using System.Text.Json;
using Newtonsoft.Json;
using App_Code;
using System.Runtime;
using Allabex.Core.DomainObjects;
using Allabex.Core;
using web_core.Hubs;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Serialization;
using Allabex.Meta.DomainObjects.Images.UploadDownload;
using System.Threading;
using System.Security.Cryptography;
using Allabex.Errors;
using App_Code.WebSigner;
using Allabex.WCF.UploadService.Client;
using Microsoft.AspNetCore.Http;
using DA = Allabex.Core.DomainObjects.Adapters;

namespace web_core.Controllers
{
    public class SignController : SignController<SignController>
    {
        public SignController(IServiceProvider serviceProvider, ILogger<SignController<SignController>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage) : base(serviceProvider, logger, sessionStorage, userSessionStorage)
        {
            Name = "SignController";
        }
    }

    /// <summary>
    /// Shared signing workflow. Concrete controllers only set Name. Start sends the data to the XML
    /// or plain-document controller.
    /// </summary>
    public abstract class SignController<TDerivedController> : PingPongController<SignController<TDerivedController>>
        where TDerivedController : SignController<TDerivedController>
    {
        private readonly IServiceProvider m_serviceProvider;
        protected readonly ISessionStorage SessionStorage;
        protected string Name;
        private Encoding m_dbEncoding;

        protected SignController(
            IServiceProvider serviceProvider,
            ILogger<SignController<TDerivedController>> logger,
            ISessionStorage sessionStorage,
            IUserSessionStorage userSessionStorage) : base(logger, userSessionStorage)
        {
            m_serviceProvider = serviceProvider;
            SessionStorage = sessionStorage;
        }

        /// <summary>
        /// Основной метод подписки документа.
        /// В зависимости от содержания links определяется XML документ или нет.
        /// Берутся необходимые данные из БД с помощью функции getDataForSign. Нужны также параметры 
        /// objCode, по которым определяется параметр posSign. B нем xml для SignXmlDocController
        /// и json с необходимыми данными для PrepareDataForShowAndHash из plain doc.
        ///</summary>
        /// <param name="links">Передавать строку'null' если links не определены</param>
        /// <param name="objCode">Код процедуры вывода документа, в котором instance-объектом является текущий документ</param>
        /// <param name="settings">настройки передаются в контроллер отдельно от остальных, 
        /// т.к. нужны для проверки того, использовать xml или нет, ведь от этого зависит тип
        /// подписи(jsonHelpers.li либо jsonHelpers.xidoIds 
        /// при вызове функции Sign контроллера SignXmlDocController)</param> 
        /// <param name="settings">settings.ObjParamsForGetData,settings.ObjParamsForSave are string like [['Code','value']]</param>

        public async Task<object> Start(int[] links, string objCode, SignerSettings settings, CancellationToken cancellationToken = default)
        {
            // links must not be null; string.Join would throw. For example, [98,6360] gives
            // "98,6360".
            var li = string.Join(",", links);

            List<DataForSign> data = await DataCommon.GetDataForSign(UserSession, li, objCode, settings.ObjParamsForGetData, GetAdapter<ServiceModuleAdapter>(), cancellationToken);
            // If any item has SignedInfo, the whole batch is treated as XML and goes to the XML
            // controller.
            bool isXml = data.Exists((item) => !string.IsNullOrEmpty(item.SignedInfo));
            if (isXml)
            {
                var signxml = (SignXmlDocController)m_serviceProvider.GetService(typeof(SignXmlDocController));
                signxml.ControllerContext = ControllerContext;
                signxml.ClientId = ClientId;
                signxml.UserSession = UserSession;
                return await signxml.PrepareDataForShowAndHash(data, objCode, cancellationToken);
            }
            var signdoc = (SignPlainDocWithImagesController)m_serviceProvider.GetService(typeof(SignPlainDocWithImagesController));
            signdoc.ControllerContext = ControllerContext;
            signdoc.ClientId = ClientId;
            signdoc.UserSession = UserSession;
            return await signdoc.PrepareDataForShowAndHash(data, objCode, cancellationToken);
        }

        /// <summary>
        /// Параметр определяет кодировку для операций с данными 
        /// объекта(t_text)
        /// </summary>
        public Encoding SigningDbTextEncoding
        {
            get
            {
                // The encoding is worked out once per controller instance: UTF-8 for MsSql and
                // PostgreSQL, code page 1251 for all other sources. It must match how the database
                // stores text, or signed bytes will differ from stored ones.
                if (m_dbEncoding == null)
                {
                    m_dbEncoding = UserSession.ConnectionSettings.DataSourceType == DataSourceTypes.MsSql || UserSession.ConnectionSettings.DataSourceType == DataSourceTypes.PostgreSQL
                        ? Encoding.UTF8
                        : Encoding.GetEncoding(1251);
                }
                return m_dbEncoding;
            }
            // The setter does nothing, so the value always comes from the getter logic.
            private set { }
        }

        /// Загрузка хэша на файл-сервер.
        /// Передавать с точками [ims1.p1,im2.p2],
        /// Где ims1...imsn docsbody доступные для подписи по конкретному doc_code и sign_poc.
        /// Где p1...pn код дополнительного блока в xml документе.
        /// data - результат функции this.Start
        public async Task<object> GetDownloadedHash(List<DataForSign> data, string hashAlgOid)
        {
            // DownloadHashAndUpdateData changes the items in place, and the same list is returned.
            await DataCommon.DownloadHashAndUpdateData(UserSession, data, hashAlgOid, GetAdapter<ImagesListAdapter>(), SessionStorage, cancellationToken: default);
            return data;
        }

        /// <summary>
        /// Подписание данных(в виде хэшей) сервером крипти со стороны сервера.
        /// Результат сразу же записывается в требуемые в settings, data таблицы БД.
        /// </summary>
        /// <param name="data">результат функции this.GetDownloadedHash</param>
        /// <param name="settings">настройки подписки с клиента</param>">
        public object Sign(SignerSettings settings, List<DataForSign> data)
        {
            // The signatures are saved with SigningDbTextEncoding, the same encoding used when the
            // data was read.
            return DataCommon.SaveSignaturesToDb(data, settings.ObjCode, settings.ObjParamsForSave, UserSession, Logger, SigningDbTextEncoding, GetAdapter<ImagesListAdapter>(), GetAdapter<SignAdapter>(), SessionStorage, default);
        }

        /// <summary>
        /// Пример вызова этого метода с js:
        ///     await WebSigner.ajax("SignPlainDocWithImagesController/GetDataForSign/null", {
        ///     settings: webSigner.settings,
        ///     links: JSON.stringify([
        ///     [98,6360,3662]
        ///     }).then(function (data) {
        ///     console.log(data);
        /// })
        /// Это дополнительная функция для дебага.
        /// Она задает методы обращения к БД и последующее кодирование.
        /// Старый SignerGetData перенесен этот метод
        /// 
        /// Обращение к БД
        /// Если plain doc, то результатом будет массив строк
        /// [(int)isOD, (string)id, (string)data, (string)flnm],
        /// где id - ims1...
        /// Если xml doc,то массив строк переходит в массив объектов с полями
        /// (string)data, (string)id, (List)filter, (string)order
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<object> GetDataForSign(SignerSettings settings, CancellationToken cancellationToken)
        {
            var data = await DataCommon.GetDataForSign(UserSession, settings.Links, settings.ObjCode, settings.ObjParamsForGetData, GetAdapter<ServiceModuleAdapter>(), cancellationToken);
            foreach(var item in data)
            {
                // File items (IsOD) carry file references and are left as they are. Empty text
                // stays empty, not base64.
                if(!item.IsOD && !String.IsNullOrEmpty(item.Data))
                {
                    // Text goes to the client as base64 of the database-encoded bytes, so the
                    // client hashes exactly these bytes.
                    item.Data = Convert.ToBase64String(SigningDbTextEncoding.GetBytes(item.Data));
                }
            }
            return data;
        }

        /// <summary>
        /// Получение открытых данных документа
        /// </summary>
        public async Task<object> GetOpenData(string mode, string objCode, string links, Dictionary<string, string> objectParameters, Dictionary<string, string> objectParametersForGetData)
        {
            return await SignControllerUtils.GetOpenData(objCode, links, objectParameters, objectParametersForGetData, HttpContext, UserSession, GetAdapter<DA.SettingsAdapter>(), Logger);
        }

        /// <summary>
        /// Настройки подписи с фильтрами сертификатов текущего пользователя
        /// </summary>
        public async Task<object> GetSettings(CancellationToken cancellationToken = default)
        {
            var settings = new SignerSettings
            {
                SecretKeyValidity = CustomSettings<SystemSettings, PlatformConfigSection>.Config.SecretKeyValidity,
                NumDaysWarnBeforeCertEnd = CustomSettings<SystemSettings, PlatformConfigSection>.Config.NumDaysWarnBeforeCertEnd
            };
            // Without a session only the system defaults are returned, with no certificate
            // filters.
            if (!IsSessionInitiated) return settings;

            var certFilters = await DataCommon.GetCertFilters(UserSession, cancellationToken);
            if (certFilters.TryGetValue("FilterOid", out var value))
            {
                settings.FilterOid = (string)value;
            }
            if (certFilters.TryGetValue("IssuerFilter", out value))
            {
                settings.IssuerFilter = (string)value;
            }
            if (certFilters.TryGetValue("SecretKeyValidity", out value))
            {
                // The casts assume the stored values are already int or string; any other type
                // throws InvalidCastException.
                settings.SecretKeyValidity = (int)value;
            }
            if (certFilters.TryGetValue("NumDaysWarnBeforeCertEnd", out value))
            {
                settings.NumDaysWarnBeforeCertEnd = (int)value;
            }
            return settings;
        }

        /// <summary>
        /// Describes a step: the method to call, its arguments, and the next method.
        /// </summary>
        public class Data
        {
            public string Method;
            public object Args;
            public string Next;
        }
    }
}
