/*
 * Plain result and request holders: tree branch data with its session key, a refreshed key, a task
 * name with its arguments for reflection calls, and two string-keyed dictionaries of file
 * information.
 */
using System.Collections.Generic;

namespace web_core.DbList
{
    public class DbListBranchData
    {
        public List<SqlAdminNode> data;
        public string dbSessionKey;
    }

    public class DbListNodeRefreshKey
    {
        public string dbSessionKey;
    }

    public class DbListModelInvokeParams
    {
        public string TaskName;
        public object[] ParamsList;
    }

	public class DBListFilesInfoForCopy : Dictionary<string, string>
	{ }

	public class DBListFilesInfoForCheck : Dictionary<string, long>
	{ }
}
