/*
 * Models the JSON body a browser posts when a Content Security Policy is violated. The body wraps
 * the report in a csp-report object, and the JsonProperty names map its hyphenated keys onto these
 * properties.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace web_core.Extensions
{
    public class CspReportRequest
    {
        [JsonProperty(PropertyName = "csp-report")]
        public CspReport CspReport { get; set; }
    }

    public class CspReport
    {
        [JsonProperty(PropertyName = "document-uri")]
        public string DocumentUri { get; set; }

        [JsonProperty(PropertyName = "referrer")]
        public string Referrer { get; set; }

        [JsonProperty(PropertyName = "violated-directive")]
        public string ViolatedDirective { get; set; }

        [JsonProperty(PropertyName = "effective-directive")]
        public string EffectiveDirective { get; set; }

        [JsonProperty(PropertyName = "original-policy")]
        public string OriginalPolicy { get; set; }

        [JsonProperty(PropertyName = "blocked-uri")]
        public string BlockedUri { get; set; }

        /// <summary>
        /// A report without a status-code key deserializes to 0.
        /// </summary>
        [JsonProperty(PropertyName = "status-code")]
        public int StatusCode { get; set; }
    }
}
