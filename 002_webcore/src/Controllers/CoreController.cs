/*
 * Handles client data-load and cancel requests. Load reads the JSON body, turns its loadParams
 * string into an untyped JSON value and passes it to a TaskWrapper, which starts a task (InitTask)
 * and then processes the task's output (Process). Load then maps the wrapper's Result to an HTTP
 * response according to its runtime type. CancelTask finds the caller's user session from the
 * request's client id and, when that session is authorized, cancels tasks by request id through
 * TaskWrapper's static CancelTasks. Both actions store the session in the UserSession property,
 * which the error handlers in Load pass to ErrorManager when logging.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Allabex.SafeListFilter.Interfaces;
using Npgsql;
using Autofac;
namespace web_core.Controllers
{

    public class CoreController : Controller
    {
        private readonly Models.ISessionStorage m_sessionStorage;
        private readonly ISafeListService m_safeListService;
        private readonly IUserSessionStorage m_userSessionStorage;
        private readonly ILogger<CoreController> m_logger;

        public CoreController(ILogger<CoreController> logger, Models.ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ISafeListService safeListService)
        {
            m_sessionStorage = sessionStorage;
            m_safeListService = safeListService;
            m_userSessionStorage = userSessionStorage;
            m_logger = logger;
        }

        [HttpPost]
        public async Task<IActionResult> Load([FromServices]ILifetimeScope serviceProvider, [FromBody] LoadParametrsModel parameters, [FromHeader] string clientId)
        {
            // A missing or empty Content-Type header gives 400 before any parameter is read.
            var contentType = HttpContext.Request.Headers["Content-Type"];

            if (string.IsNullOrEmpty(contentType))
              return BadRequest("Content-Type invalid");

            string url = parameters.url;
            string loadParams = parameters.loadParams;
            string dataSourceKey = parameters.dataSourceKey;
            string idObjx = parameters.idObjX;
            string noNeedSession = parameters.noNeedSession;
            // Only the exact lowercase string "true" sets noSession; "True", "1" or null all give
            // false.
            bool noSession = string.Equals(noNeedSession, "true");
            string rid = parameters.rid;

            try
            {
                // A request with no loadParams gets an empty result rather than an error; the
                // Content-Type check above has already passed.
                if (loadParams == null) return new EmptyResult();
                // With no target type, Newtonsoft returns a JSON token tree for objects and
                // arrays, or a plain value for primitives, and the wrapper receives it untyped.
                var clientParams = JsonConvert.DeserializeObject(loadParams);

                var tw = new TaskWrapper(url, clientParams, HttpContext, HttpContext.Session.Id, clientId, rid, true, serviceProvider, m_logger, m_sessionStorage, m_userSessionStorage, m_safeListService);
                var task = tw.InitTask(dataSourceKey, idObjx, noSession);
                // UserSession is taken once the task has ended, so the catch blocks below can
                // log against it even if the task fails.
                object taskResult;
                try
                {
                    taskResult = await task;
                }
                finally
                {
                    UserSession = tw.UserSession;
                }
                // Process runs after the task is awaited and fills tw.Result, which the checks
                // below read.
                await tw.Process(taskResult, true);

                // The checks run in this order. ErrorInfo becomes a 400 with that body, a ready
                // IActionResult is returned unchanged, a string is sent as raw content, and
                // anything else, including null, is serialized as JSON.
                if (tw.Result is ErrorInfo ei)
                    return new BadRequestObjectResult(ei);
                if (tw.Result is IActionResult ar)
                    return ar;
                if (tw.Result is string s)
                    return new ContentResult { Content = tw.Result?.ToString() };

                return Json(tw.Result);

            }
            catch (TaskCanceledException)
            {
                // отмена запроса на клиенте
                // возвращаем пустой результат, хотя сюда почти никогда не попадаем, т.к. запрос уже отменен
                return new EmptyResult();
            }
            catch (OperationCanceledException)
            {
                // отмена запроса на клиенте
                // возвращаем пустой результат, хотя сюда почти никогда не попадаем, т.к. запрос уже отменен
                return new EmptyResult();
            }
            catch (SocketException ex)
            {
                try
                {
                    // If creating or logging the error itself throws, that second failure is
                    // logged without a session, and the original SocketException is returned as a
                    // 400 body.
                    return Json(await ErrorManager.CreateAndLogErrorAsync(ex, m_logger, UserSession));
                }
                catch (Exception ie)
                {
                    await ErrorManager.LogError(m_logger, null, ie, "Core Controller - InitTask SocketException");

                    return new BadRequestObjectResult(ex);
                }
            }
            catch (NpgsqlException ex)
            {
                // Only a timeout wrapped inside the Npgsql exception gets this fixed cache-timeout
                // message, serialized as JSON with status 200. Every other Npgsql error is logged
                // and returned as 400.
                if (ex.InnerException is TimeoutException)
                {
                    return Json(new TimeoutException("Ошибка таймаута кэша. Измените конфигурацию"));
                }

                return new BadRequestObjectResult(await ErrorManager.CreateAndLogErrorAsync(ex, m_logger, UserSession));
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(await ErrorManager.CreateAndLogErrorAsync(ex, m_logger, UserSession));
            }
        }

        /// <summary>
        /// Set per request: by Load from its task, by CancelTask from the request's client id.
        /// </summary>
        private UserSession UserSession { get; set; }

        [HttpPost]
        public async Task<ActionResult> CancelTask([FromBody] DelTaskModel model)
        {
            var rid = model?.rid;
            // The session is looked up from the client id taken from the HTTP context. Load, by
            // contrast, takes it from the task wrapper.
            UserSession = await web_core.UserSession.GetCurrentUserAsync(Models.ClientId.GetClientId(HttpContext), m_userSessionStorage);

            // An unauthorized caller or an empty rid cancels nothing, yet still receives 200.
            if (UserSession?.Authorized == true && !string.IsNullOrEmpty(rid))
            {
                // CancelTasks runs on a thread-pool thread, and the action waits for it to finish
                // before replying.
                await Task.Run(() =>
                {
                    TaskWrapper.CancelTasks(rid);
                });
            }

            return StatusCode(200);
        }
    }
}
