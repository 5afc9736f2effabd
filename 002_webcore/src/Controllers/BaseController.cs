/*
 * Provides a generic MVC controller base that derived controllers use for the per-request user
 * session, the client id, error reporting and progress pushing. The session and client id are
 * resolved from the HTTP context and session storage on first access and cached in fields.
 * DataSource, GetAdapter, IsAuthService and Handler then reuse those cached values. Errors go
 * through ErrorManager and come back to the client as JSON or as a 500 status, and Dispose
 * releases the progress handler before the base controller is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Allabex.Base.Metadata;
using Allabex.Base.Models.Metadata;
using Allabex.Base.Tasks.Progress;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Core.Logging;
using Allabex.Core.Meta;
using Allabex.Core.Meta.DomainObjects;
using Allabex.Core.Meta.Report;
using Allabex.Core.Security;
using Allabex.Core.Serialization.Json;
using Allabex.Core.Translation;
using Allabex.Core.Utils;
using Allabex.ErrorManager.Client;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Enum;
using Allabex.Meta.Utils;
using Allabex.Multitasking;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using web_core.Attributes;
using web_core.Classes;
using web_core.Classes.ProcExecute;
using web_core.Models;
using web_core.Models.Common;
using web_core.Models.Data;
using web_core.Models.Data.Security;
using ActionResult = Microsoft.AspNetCore.Mvc.ActionResult;
using ServiceType = Allabex.Core.Security.ServiceType;
using System.Data;
using System.Net.Http;
using System.Threading;
using Allabex.Base.Cache;
using Allabex.Base.Cache.CacheResults;
using Allabex.Base.Data;
using Allabex.Base.Data.Selection;
using Allabex.Base.Models.Security;
using Allabex.Base.Types;
using Allabex.Base.Tasks;
using Allabex.Base.Tasks.Progress.Functions;
using Allabex.Core.Cache;
using Allabex.Core.Converters;
using Allabex.Core.CoreController;
using Allabex.Core.Meta.Info;
using Allabex.Core.Utils.Json;
using Allabex.ExecuteProc;
using Allabex.Meta.Operations;
using Allabex.SynchronizeService;
using Allabex.Webservice.Client;
using Allabex.Webservice.Client.Clients;
using Allabex.Webservice.Caller.DomainModels;
using Allabex.Webservice.DomainModels.DataClass;
using Allabex.WCF.UploadService;
using Microsoft.Extensions.Primitives;
using web_core.Classes.Mapper;
using Allabex.Storage;
using Microsoft.AspNetCore.Mvc.Filters;
using DataSource = Allabex.Core.Data.DataSource;

namespace web_core.Controllers
{
    /// <summary>
    /// The self-referencing constraint lets the logger be typed to the concrete derived controller.
    /// </summary>
    public abstract class BaseController<TDerivedController> : Controller, IBaseController
        where TDerivedController : BaseController<TDerivedController>
    {
        protected const string NO_PARAMS_EXCEPTION_MESSAGE = "Отсутствуют входные параметры";
        protected const string NOT_IMPLEMENTED_CORE_NET_MESSAGE = "ASP.NET Core не поддерживает данный функционал";

        protected ILogger<TDerivedController> Logger { get; }
        protected IUserSessionStorage UserSessionStorage { get; }

        /// <summary>
        /// Only this constructor sets UserSessionStorage, so the other two leave it null, and
        /// session lookups then receive a null storage.
        /// </summary>
        protected BaseController([NotNull] ILogger<TDerivedController> logger,
            [NotNull] IUserSessionStorage userSessionStorage)
        {
            Logger = logger;
            UserSessionStorage = userSessionStorage;
        }

        protected BaseController([NotNull] ILogger<TDerivedController> logger)
        {
            Logger = logger;
        }

        protected BaseController()
        {
        }

        /// <summary>
        /// Reading UserSession here may trigger the blocking session lookup on the first call.
        /// </summary>
        protected TAdapter GetAdapter<TAdapter>()
            where TAdapter : IAdapter
        {
            return UserSession.GetAdapter<TAdapter>();
        }

        /// <summary>
        /// The handler is disposed only if the Handler property created it, and the fields are
        /// cleared before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            AllParams = null;
            m_handler?.Dispose();
            m_handler = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Null or empty text returns an empty array rather than null; otherwise the UTF-8 bytes
        /// are gzip-compressed through a 64 KB buffer.
        /// </summary>
        protected static byte[] Pack(string text)
        {
            byte[] result = null;
            if (!string.IsNullOrEmpty(text))
            {
                result = Encoding.UTF8.GetBytes(text);
                using (var result_stream = new MemoryStream())
                {
                    using (var gzip_stream = new GZipStream(result_stream, CompressionMode.Compress))
                    {
                        using (var buffered_stream = new BufferedStream(gzip_stream, 65536))
                        {
                            buffered_stream.Write(result, 0, result.Length);
                        }
                    }
                    // The buffered and gzip streams must be disposed first, because disposal
                    // flushes them and writes the gzip trailer. MemoryStream.ToArray still works
                    // after the stream has been closed.
                    result = result_stream.ToArray();
                }
            }
            return result ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Unlike the UserSession getter, this check reads the field directly and never starts a
        /// lookup.
        /// </summary>
        protected bool IsSessionInitiated => m_user != null;

        private UserSession m_user;

        public UserSession UserSession
        {
            // The async lookup runs synchronously with true as its third argument, and the result
            // is cached. If the lookup returns null, the next access tries again.
            get { return m_user ??= web_core.UserSession.GetCurrentUserAsync(ClientId, UserSessionStorage, true, Logger).GetAwaiter().GetResult(); }
            set => Interlocked.Exchange(ref m_user, value);
        }

        private string m_clientId;

        public string ClientId
        {
            get
            {
                // When concurrent calls race, CompareExchange keeps the first id stored; a later
                // assignment through the setter overrides it.
                if (m_clientId == null)
                    Interlocked.CompareExchange(ref m_clientId, Models.ClientId.GetClientId(HttpContext), null);
                return m_clientId;
            }
            set => Interlocked.Exchange(ref m_clientId, value);
        }

        public string SignalRRid { get; set; }

        protected DataSource DataSource => UserSession.DataSource;

        public string IdObjX { get; set; }

        /// <summary>
        /// Вернет файлы из запроса или вызовет исключение, если их нет.
        /// В принцыпе, вызвать можно, если точно есть файлы.
        /// </summary>
        protected IFormFileCollection GetFilesFromRequest()
        {
            return HttpContext.Request.Form?.Files;
        }

        /// <summary>
        /// Вернет файлы из запроса или null
        /// </summary>
        protected IFormFileCollection TryGetFilesFromRequest()
        {
            try
            {
                // Any exception while reading the form, such as a request that is not a form post,
                // is turned into null.
                return HttpContext.Request.Form.Files;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This returns true only when three things hold: the mask contains at least one of the
        /// four listed types, an authorization service is configured, and the session has an auth
        /// service name. Reading UserSession may trigger a session lookup.
        /// </summary>
        protected bool IsAuthService()
        {
            return CustomSettings.Config.AuthorizationMask.HasAnyFlagsFromSet(
                       AuthorizationType.Ssds3 |
                       AuthorizationType.SAML |
                       AuthorizationType.Local |
                       AuthorizationType.OpenIdConnect) &&
                   !string.IsNullOrEmpty(CustomSettings.Config.AuthorizationService) &&
                   !string.IsNullOrEmpty(UserSession?.AuthSvcName);
        }

        protected async Task<ErrorInfo> CreateAndLogError(Exception ex, string text = "Ошибка выполнения операции", string addInfo = "")
        {
            // The current logger and user session are passed along so that the logged error
            // carries the request's context.
            return await ErrorManager.CreateAndLogErrorAsync(ex, Logger, UserSession, text, addInfo);
        }

        protected async Task<JsonResult> CreateAndLogJsonError(Exception ex, string text = "Ошибка выполнения операции", string addInfo = "")
        {
            return Json(await CreateAndLogError(ex, text, addInfo));
        }

        /// <summary>
        /// Нужно для случаев, когда из контроллера бросается исключение 
        /// Вместо этого можно, чтобы клиент знал о том, была ли ошибка на сервере, отправить это сообщение
        /// </summary>
        protected async Task<ObjectResult> CreateAndLog500Error(Exception ex)
        {
            return StatusCode(500, await CreateAndLogError(ex));
        }

        private PushBackgroundHandler m_handler;

        /// <summary>
        /// The handler is built on first use, and it copies ClientId and SignalRRid (used as both
        /// TaskID and SignalRRid) at that moment. SignalRRid must therefore be set before the first
        /// access, because later changes are not seen. AllParams is not touched by the handler.
        /// </summary>
        protected PushBackgroundHandler Handler => m_handler
                                                   ??= new PushBackgroundHandler(SignalRHub.OnProgress, CancellationToken.None)
                                                       {
                                                           ClientId = ClientId,
                                                           TaskID = SignalRRid,
                                                           SignalRRid = SignalRRid,
                                                           CallBack = string.Empty
                                                       };

        public IDictionary<string, object> AllParams { get; set; }

        protected CommandArguments CreateCommandArguments(params object[] args)
        {
            return CoreManager.CreateCommandArguments(UserSession, args);
        }

        protected async Task<UserSession> TryGetAuthUser()
        {
            // The getter has already tried a lookup with true; if that produced nothing, a second
            // lookup is made with false.
            if (UserSession == null)
            {
                await TryRestoreUserSession();
            }

            // The property pattern throws both when no session exists and when the session is not
            // authorized.
            if (UserSession is not { Authorized: true })
            {
                throw new AuthorizationException();
            }

            return UserSession;
        }

        protected async Task TryRestoreUserSession()
        {
            // This is skipped when a session is already cached. The third argument is false here,
            // unlike the lazy getter's true.
            if (!IsSessionInitiated) UserSession = await web_core.UserSession.GetCurrentUserAsync(ClientId, UserSessionStorage, false, Logger);
        }

        protected ActionResult CreateContentResult(object content)
        {
            // The result is serialized with JsonDataSetConverter on top of the default settings,
            // and no content type is set on the result.
            return new ContentResult { Content = JsonConvert.SerializeObject(content, new JsonDataSetConverter()) };
        }

        /// <summary>
        /// The explicit implementation exposes the MVC ControllerContext to code that only holds an
        /// IBaseController.
        /// </summary>
        ControllerContext IBaseController.ControllerContext => ControllerContext;
    }
}
