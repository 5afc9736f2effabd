using System.Data;
using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Результат в виде наборов строк, таблицам которых схема объекта даёт имена и связи
    /// (см. DocumentEditExtender.PrepareDocument).
    /// </summary>
    public class SchemableRelationalOutcome : RelationalOutcome
    {
        public SchemableRelationalOutcome()
        {
        }

        public SchemableRelationalOutcome(DataSet data)
            : base(data)
        {
        }
    }
}
