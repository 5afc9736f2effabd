using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Allabex.Webservice.Client
{
    /// <summary>
    /// Тело формы application/x-www-form-urlencoded без ограничения длины значений; значение null
    /// передаётся пустой строкой.
    /// </summary>
    public class FormUrlEncodedContent2 : ByteArrayContent
    {
        public FormUrlEncodedContent2(IEnumerable<KeyValuePair<string, string>> values)
            : base(Encode(values))
        {
            // The body is UTF-8, but the content type carries no charset parameter.
            Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }

        private static byte[] Encode(IEnumerable<KeyValuePair<string, string>> values)
        {
            // EscapeDataString encodes a space as "%20", not "+". For example, ("a b", null) gives
            // "a%20b=", and a null sequence gives an empty body.
            var body = string.Join("&", (values ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Select(pair => Uri.EscapeDataString(pair.Key ?? string.Empty) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
            return Encoding.UTF8.GetBytes(body);
        }
    }
}
