/*
 * Describes one column filter; userFilter nests more filters of the same type, so filters can form
 * a tree.
 */
using System.Collections.Generic;

namespace web_core
{
    public class ExtColumnFilter
    {
        public string column;
        public string filterType;
        public string filterValue;
        public List<ExtColumnFilter> userFilter;
        public string userFilterUnion;
        public string type;
        public bool check;
    }
}
