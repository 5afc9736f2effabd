/*
 * Accepts a screenshot uploaded as form data and forwards it to an external service through
 * Models.ScreenshotServiceProvider. The provider is built for each call from the injected
 * IHttpClientFactory and the logger, and the action returns the URL it gives back. A session that
 * is not authorized gets a null result instead of an error.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Controllers
{
    public class ScreenshotController : BaseController<ScreenshotController>
    {
        private IHttpClientFactory _httpClientFactory;
        public ScreenshotController(ILogger<ScreenshotController> logger, IUserSessionStorage userSessionStorage, IHttpClientFactory httpClientFactory) : base(logger, userSessionStorage)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// POST с параметрами из формы типа FormData.
        /// Параметры в м.ч. ajax файлы с картинками.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<CommonResponseWithDataDto<string>> SendScreenshot(CancellationToken cancellationToken)
        {
            if (!UserSession.IsAuthorized)
            {
                return null;
            }
            var files = TryGetFilesFromRequest();
            var file = files?["screenshot"];

            if (file == null)
            {
                // This is reached both when the request has no files at all and when the form
                // lacks an entry named screenshot.
                throw new Exception("#msg#Не выбран файл");
            }
            var provider = new Models.ScreenshotServiceProvider(_httpClientFactory, Logger);
            var url = await provider.SendImage(cancellationToken, file);
            // success mirrors whether a URL came back, so a null URL gives success false with null
            // data rather than an exception.
            return new CommonResponseWithDataDto<string>
            {
                success = url != null,
                data = url
            };
        }
    }
}
