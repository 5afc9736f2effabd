/*
 * An MVC input formatter that binds a request body as raw data: text bodies become a string and
 * application/octet-stream bodies become a byte array. CanRead decides by exact content-type
 * string, and ReadRequestBodyAsync repeats the same checks to choose a branch, so both lists must
 * change together. Because CanRead is overridden without calling the base, the parameter type is
 * not checked and SupportedMediaTypes does not decide which requests are read.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
 
namespace web_core
{
    public class RawRequestBodyFormatter : InputFormatter
    {
        public RawRequestBodyFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/octet-stream"));
        }
        public override bool CanRead(InputFormatterContext context)
        {
            if (context == null)throw new ArgumentNullException(nameof(context));
            var contentType = context.HttpContext.Request.ContentType;
            // Matching is exact and case-sensitive: "text/plain; charset=utf-8", or
            // "application/json" without the charset suffix, is rejected here and left to other
            // formatters.
            if (string.IsNullOrEmpty(contentType) || contentType == "text/plain" || contentType == "application/octet-stream" || contentType== "application/json; charset=UTF-8")return true;
            return false;
        }
 
        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;
            var contentType = context.HttpContext.Request.ContentType;
            // A request without a content type, or with the JSON one CanRead accepts, is read as
            // text.
            if (string.IsNullOrEmpty(contentType) || contentType == "text/plain" || contentType == "application/json; charset=UTF-8")
            {
                using (var reader = new StreamReader(request.Body))
                {
                    string content = await reader.ReadToEndAsync();
                    return await InputFormatterResult.SuccessAsync(content);
                }
            }
            else if(contentType == "application/octet-stream")
            {
                // The 2048-byte capacity is only an initial size; the stream grows to fit larger
                // bodies.
                using (MemoryStream ms = new MemoryStream(2048))
                {
                    await request.Body.CopyToAsync(ms);
                    byte[] content = ms.ToArray();
                    return await InputFormatterResult.SuccessAsync(content);
                }
            }

            return await InputFormatterResult.FailureAsync();
        }
    }
}
