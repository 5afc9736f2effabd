/*
 * An MVC input formatter that hands the whole application/json request body, unparsed, to a string
 * action parameter, so the action can deserialize or keep the raw text itself.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
 
namespace web_core
{
    public class RawJsonBodyInputFormatter : InputFormatter
    {
        public RawJsonBodyInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
        }
 
        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;
            using (var reader = new StreamReader(request.Body))
            {
                // An empty body succeeds as an empty string, not as a failure.
                string content = await reader.ReadToEndAsync();
                return await InputFormatterResult.SuccessAsync(content);
            }
        }
 
        /// <summary>
        /// Limiting reads to string parameters leaves other JSON-bound parameter types to the other
        /// formatters.
        /// </summary>
        protected override bool CanReadType(Type type)
        {
            return type == typeof(string);
        }
    }
}
