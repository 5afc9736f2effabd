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
    public class JObjectBodyInputFormatter : InputFormatter
    {
        public JObjectBodyInputFormatter()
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
                
                // A body that is empty or is not a JSON object, for example an array, fails the
                // binding instead of throwing. The parsed type and content type above are not
                // used here.
                object result;
                try
                {
                    result = JObject.Parse(content);
                }
                catch (JsonReaderException e)
                {
                    context.ModelState.TryAddModelError(context.ModelName, e.Message);
                    return await InputFormatterResult.FailureAsync();
                }

                return await InputFormatterResult.SuccessAsync(result);
            }
        }

        /// <summary>
        /// Only JObject parameters use this formatter, since it gives a JObject.
        /// </summary>
        protected override bool CanReadType(Type type)
        {
            return type == typeof(JObject);
        }
    }
}
