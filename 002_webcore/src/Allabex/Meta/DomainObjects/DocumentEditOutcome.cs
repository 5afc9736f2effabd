using System.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Данные документа для редактирования.
    /// </summary>
    public class DocumentEditOutcome
    {
        /// <summary>
        /// Таблицы данных документа.
        /// </summary>
        public DataSet Data { get; set; }
    }
}
