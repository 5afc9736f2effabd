using System;
using Allabex.Core.Configuration;
using Allabex.Meta.Service;
using Allabex.Meta;
using Allabex.Core.DomainObjects;
using Allabex.Core.Domain;

namespace web_core
{
    /// <summary>
    /// Вспомогательный класс для неавтоматического построения параметров для печати
    /// </summary>
    public class PrintAllParams
    {
        /// <summary>
        /// Carries the earlier SqlCache together with the string Cache, IdColumn and Object values
        /// used for printing.
        /// </summary>
        public SqlCache OldSqlCache;
        public string Cache;
        public string IdColumn;
        public string Object;
        public string CloseCode;
    }
}
