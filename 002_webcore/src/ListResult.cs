/*
 * Gathers what a list request returns: a SqlCache and its id, record, total and filtered counts,
 * settings and list outcomes, an identifier, id and checked column names, and refreshed record
 * keys.
 */
using System.Collections.Generic;

using Allabex.Meta.DomainObjects;
using Allabex.Meta.Service;

namespace web_core
{
    public class ListResult
    {
        public SqlCache Cache;
        public string idCache;
        public int recordsCount;
        public int totalCount;
        public int filteredRowsCount { get; set; }
        public DocumentSettingsOutcome Settings;
        public DocumentListOutcome DataModel;
        public DocumentListOutcome ListOutcome;
        public object Identifier;
        public string idColumn;
        public string checkedColumn;
        public List<string> refreshedRecords;
        public bool hasNoCacheColumnsLoadTask; // есть ли зависимые колонки, которые надо подгружать отдельно
    }
}
