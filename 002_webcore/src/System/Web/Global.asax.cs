/*
 * Gives code a static System.Web.HttpContext.Current backed by an ASP.NET Core
 * IHttpContextAccessor. It also defines DataForSign, a serializable bag of fields describing the
 * data to sign, its signature, certificate and outcome. The accessor must be passed to Configure
 * before Current is read.
 */
using App_Code.WebSigner;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Web
{
    public static class HttpContext
    {
        /// <summary>
        /// Static and shared by all requests; the accessor itself returns the context of the
        /// request currently running.
        /// </summary>
        private static Microsoft.AspNetCore.Http.IHttpContextAccessor _contextAccessor;

        /// <summary>
        /// Reading this before Configure has run throws NullReferenceException, because the field
        /// is still null.
        /// </summary>
        public static Microsoft.AspNetCore.Http.HttpContext Current => _contextAccessor.HttpContext;
        internal static void Configure(Microsoft.AspNetCore.Http.IHttpContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }
    }
}

namespace App_Code.WebSigner
{
    [Serializable]
    public class DataForSign
    {
        public Guid Id;
        public int Link;
        public string Data;
        public string ViewData;
        public string Url;
        public string Signature;
        public string File;
        public string Template;
        /// <summary>
        /// Holds the signature-type flags; four of the bool properties below read and write this
        /// object rather than fields of their own.
        /// </summary>
        private Allabex.Meta.DomainObjects.Adapters.Signature.SigTypeField _sigType = new Allabex.Meta.DomainObjects.Adapters.Signature.SigTypeField();
        public string Level;
        public string Serial;
        public Allabex.Meta.DomainObjects.Adapters.Signature.SigTypeField SigType
        {
            get => _sigType;
            private set => _sigType = value;
        }

        /// <summary>
        /// Setting any of these four changes SigType, so they always agree with it. CadesLong and
        /// Enhance are separate auto-properties and are not stored in SigType.
        /// </summary>
        public bool IsContainerSignature { get => _sigType.IsContainer; set => _sigType.IsContainer = value; }
        public bool IncludeCert { get => _sigType.CertIncluded; set => _sigType.CertIncluded = value; }
        public bool Timestamped { get => _sigType.Timestamped; set => _sigType.Timestamped = value; }
        public bool Enhanced { get => _sigType.Enhanced; set => _sigType.Enhanced = value; }
        public bool CadesLong { get; set; }
        public Dictionary<string, string> SubjectX500;
        public string Hash;
        public CertificateInfo Certificate;
        public string SignedInfo;
        public string DbObject;
        public string TypeDoc;
        public string TableName;
        public bool IsOD;
        public string KeyId;
        public string NotBefore;
        public string NotAfter;
        public string SignedInfoType;
        public List<SignDataValues> DataValues;
        public string DocNote;
        public Allabex.Core.DomainObjects.HtmlResult Protocol;
        public string SignatureLink;
        public string Error;
        public bool Enhance { get; set; }

        [Serializable]
        public class SignDataValues
        {
            public int Orders;
            public string Code;
            public string Value;
        }
        /// <summary>
        /// The JsonProperty names bind the lowercase and camel-case keys used in JSON to these
        /// properties.
        /// </summary>
        public class CertificateInfo
        {
            [Newtonsoft.Json.JsonProperty("subjectID")]
            public string SubjectID { get; set; }
            [Newtonsoft.Json.JsonProperty("serial")]
            public string Serial { get; set; }
            [Newtonsoft.Json.JsonProperty("signatureAlgOid")]
            public string SignatureAlgOid { get; set; }
            [Newtonsoft.Json.JsonProperty("bytesB64")]
            public string BytesB64 { get; set; }
            [Newtonsoft.Json.JsonProperty("subjectx500")]
            public Dictionary<string, string> SubjectX500 { get; set; }
            [Newtonsoft.Json.JsonProperty("notbefore")]
            public string Notbefore { get; set; }
            [Newtonsoft.Json.JsonProperty("notafter")]
            public string Notafter { get; set; }
            [Newtonsoft.Json.JsonProperty("hashalgoid")]
            public string Hashalgoid { get; set; }
            [Newtonsoft.Json.JsonProperty("pubkeyalgoid")]
            public string PubkeyAlgOid { get; set; }
        }
    }
}
