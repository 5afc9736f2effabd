/*
 * Extension methods read the xpksId and clientId values of an HTTP request, trying several places
 * in turn. The HttpContext overloads pass the request on, and both names share one private lookup.
 */
using Microsoft.AspNetCore.Http;

namespace web_core.Models
{
    public static class ClientId
    {
        private const string XPKS_ID    = "xpksId";
        private const string CLIENT_ID  = "clientId";

        /// <summary>
        /// Вернуть XPKS_ID
        /// </summary>
        public static string GetXpksId(this HttpContext context)
        {
            return GetXpksId(context.Request);
        }

        /// <summary>
        /// Вернуть XPKS_ID
        /// </summary>
        /// <param name="request">запрос</param>
        /// <returns>XPKS_ID|null</returns>
        public static string GetXpksId(this HttpRequest request)
        {
            return GetId(request, XPKS_ID);
        }

        /// <summary>
        /// Вернуть CLIENT_ID
        /// </summary>
        public static string GetClientId(this HttpContext context)
        {
            return GetClientId(context.Request);
        }

        /// <summary>
        /// Вернуть CLIENT_ID
        /// </summary>
        /// <param name="request">запрос</param>
        /// <returns>CLIENT_ID|null</returns>
        public static string GetClientId(this HttpRequest request)
        {
            return GetId(request, CLIENT_ID);
        }

        /// <summary>
        /// Lookup order is query string, then header, then form field, then cookie, and the first
        /// non-empty value wins. The form is read only for form content types. An exception while
        /// reading is ignored, and whatever was read before it is returned. When nothing matches,
        /// the cookie lookup leaves null, and a null request also gives null.
        /// </summary>
        private static string GetId(this HttpRequest request, string id)
        {
            if (request == null)
                return null;
            var cId = request.Query[id].ToString();
            try
            {
                if (string.IsNullOrEmpty(cId))
                {
                    cId = request.Headers[id].ToString();
                    if (string.IsNullOrEmpty(cId))
                    {
                        cId = request.HasFormContentType
                            ? request.Form[id].ToString() // for HTTP Post request
                            : ""; // It's an error for the post request, because does not contain form data
                        if (string.IsNullOrEmpty(cId))
                            cId = request.Cookies[id ?? ""];
                        if (string.IsNullOrEmpty(cId))
                            cId = request.Cookies[id];
                    }
                }
            }
            catch
            {
                // ignored
            }

            return cId;
        }
    }
}
