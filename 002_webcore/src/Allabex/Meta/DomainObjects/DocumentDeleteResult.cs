using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Результат удаления документов (записей списка): признак неудачи, сообщение и id удалённых.
    /// </summary>
    public class DocumentDeleteResult : SaveResult
    {
        public DocumentDeleteResult(bool fail, string message)
            : base(fail, message)
        {
        }

        /// <summary>
        /// Id удалённых записей.
        /// </summary>
        public List<string> Deleted { get; set; } = new List<string>();
    }
}
