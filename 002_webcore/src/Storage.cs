/*
 * Holds one storage definition as its XML "chain" element, plus the short type codes that storage
 * elements carry and that the other storage classes match on when converting records.
 */
using System;
using System.Xml.Serialization;

namespace web_core
{
	[System.Serializable]
	public class Storage
	{
        [XmlElement("chain")]
		public StorageChain Chain
		{
			set;
			get;
		}

        public const string TYPE_CODE_WEBCACHE = "WebCache";
        public const string TYPE_CODE_MEMORY = "Memory";
        public const string TYPE_CODE_HTTP_CONTEXT = "HttpContext";
        public const string TYPE_CODE_FILE = "File";
        public const string TYPE_CODE_REDIS = "Redis";
        public const string TYPE_CODE_REDIS_SE = "RedisSe";
    }
}
