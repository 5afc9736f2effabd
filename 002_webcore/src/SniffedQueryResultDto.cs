/*
 * Record of one captured database query: its number, command and query text, application, server
 * and database names, parameter values, returned data, info and error messages, UTC start and end
 * times, calling method, user and data source type.
 */
using Allabex.Core.Configuration;
using Allabex.Core.Serialization.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace web_core
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class SniffedQueryResultDto
    {
        public int QueryNumber { get; set; }
        public string CommandText { get; set; }
        public string QueryText { get; set; }
        public string AppName { get; set; }
        public string ServerName { get; set; }
        public string DataBaseName { get; set; }
        public Dictionary<string, object> ParameterValues { get; set; }

        /// <summary>
        /// The attribute routes this DataSet through JsonDataSetConverter whenever Newtonsoft.Json
        /// serializes or reads the object.
        /// </summary>
        [JsonConverter(typeof(JsonDataSetConverter))]
        public DataSet ReturnedDataSet { get; set; }

        public string InfoMessages { get; set; }
        public DateTime BeginUtcTime { get; set; }
        public DateTime EndUtcTime { get; set; }
        public string ErrorMessage { get; set; }
        public string CallingMethodName { get; set; }
        public string UserName { get; set; }
        public DataSourceTypes DataSourceType { get; set; }
    }
}
