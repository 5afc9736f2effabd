using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace web_core
{
    /// <summary>
    /// Parses the body into a JObject instead of handing on the text.
    /// </summary>
    public class RawJsonBodyInputFormatter2 : InputFormatter
    {
        public RawJsonBodyInputFormatter2()
        {
            SupportedMediaTypes.Add("application/json");
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;
            using (var reader = new StreamReader(request.Body))
            {
                string content = await reader.ReadToEndAsync();
                
                Type type = context.ModelType;
                MediaTypeHeaderValue.TryParse(request.ContentType, out MediaTypeHeaderValue requestContentType);
                
                // JObject.Parse throws if the body is empty or is not a JSON object, for example
                // an array. The parsed type and content type above are not used here.
                object result = JObject.Parse(content);

                return await InputFormatterResult.SuccessAsync(result);
            }
        }

        protected override bool CanReadType(Type type)
        {
            return type == typeof(string);
        }
    }
}
