/*
 * Uploads an image file to a configured screenshot service and returns a download address built
 * from the service's JSON reply. SendImage reads the upload base URL from system settings,
 * re-encodes the file as a PNG data URI and posts it as a form field. It then takes the first
 * entry of the reply's "urls" array; any failure is logged and becomes null. The HttpClient comes
 * from the factory under the name "ScreenshotService" and is created once per provider instance,
 * on first use.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace web_core.Models
{
    public class ScreenshotServiceProvider
    {
        /// <summary>
        /// Base for the returned download addresses. It is separate from the configured upload URL.
        /// </summary>
        private const string SCREENSHOT_SERVICE_URL = "https://update.screenshots.example/prntscr";
        private const string RESPONSE_URL_PROPERTY = "urls";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;

        private HttpClient _httpClient;

        private static string GetServiceUploadUrl()
        {
            return ConfigurationUtils.Get(CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings, "ScreenshotService", "");
        }
        
        /// <summary>
        /// True when the ScreenshotService setting is non-empty. When it is empty, SendImage logs a
        /// SoftException and returns null.
        /// </summary>
        public static bool IsScreenshotServiceConfigured => !String.IsNullOrEmpty(GetServiceUploadUrl());
        
        /// <summary>
        /// Created on first use and reused for the life of this instance.
        /// </summary>
        private HttpClient Client => _httpClient ??= _httpClientFactory.CreateClient("ScreenshotService");

        public ScreenshotServiceProvider(IHttpClientFactory httpClientFactory, ILogger logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }
        
        public async Task<string> SendImage(CancellationToken cancellationToken, IFormFile file)
        {
            // Every exception, including the missing-URL SoftException and cancellation, is logged
            // by its message and produces null. Callers therefore see only null on failure.
            try
            {
                var url = GetUploadImageUrl();
                if (url == null)
                { 
                        throw new SoftException("Не указан адрес сервиса скриншотов");
                }

                var formContent = await CreatePostFormContent(cancellationToken, file);
                var response = await Client.PostAsync(url, formContent, cancellationToken);
                //Если статус код не 200, ответ сервиса игнорируется
                if(response.StatusCode != HttpStatusCode.OK)
                {
                    // Any status other than 200, including other success codes, returns null
                    // without logging.
                    return null;
                }
                response.EnsureSuccessStatusCode();

                return await GetDownloadScreenshotUrlFromResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return null;
            }
        }

        private string GetUploadImageUrl()
        {
            var url = GetServiceUploadUrl();
            if (string.IsNullOrEmpty(url))
                return null;
            // Example: a setting S gives S + "/api/UpdateScreen".
            return url + "/api/UpdateScreen";
        }
        
        private async Task<StringContent> CreatePostFormContent(CancellationToken cancellationToken, IFormFile file)
        {
            // The body is built by hand as one urlencoded field, "files", holding a PNG data URI.
            // UrlEncode escapes characters such as '+', '/' and ':', which would otherwise break
            // form parsing.
            var imageBase64 = "data:image/png;base64,";
            using (var memoryStream = new MemoryStream())
            {
                var pngStream = new MemoryStream();

                await file.CopyToAsync(memoryStream, cancellationToken);
                // SKBitmap.Decode reads any format Skia reads, so non-PNG uploads are re-encoded as
                // PNG; data it cannot read gives null and fails here.
                using(var image = SKBitmap.Decode(memoryStream.ToArray()))
                {
                    image.Encode(pngStream, SKEncodedImageFormat.Png, 100);
                    imageBase64 += Convert.ToBase64String(pngStream.ToArray());
                }
            }

            var formData = WebUtility.UrlEncode(imageBase64);

            return new StringContent("files=" + formData, Encoding.UTF8, "application/x-www-form-urlencoded");
        }

        private async Task<string> GetDownloadScreenshotUrlFromResponse(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject(content);
            // JSON whose root is not an object makes the cast throw, and SendImage catches that. A
            // missing or empty "urls" array yields null. The first entry is appended after "_get"
            // to the fixed base; for example, "/a.png" gives base + "_get/a.png".
            var fileName = ((JObject)result)?.GetValue(RESPONSE_URL_PROPERTY)?.First?.ToString();
            return string.IsNullOrEmpty(fileName) 
                ? null 
                : $"{SCREENSHOT_SERVICE_URL}_get{fileName}";
        }
    }
}
