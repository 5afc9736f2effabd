using System;
using System.Net;

namespace Allabex.Webservice.Lib
{
    public static class WebProxyProvider
    {
        /// <summary>
        /// Прокси по адресу; без адреса прокси не используется (null).
        /// </summary>
        public static IWebProxy DefineProxy(string address)
        {
            return string.IsNullOrWhiteSpace(address) ? null : new WebProxy(new Uri(address));
        }
    }
}
