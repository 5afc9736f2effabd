/*
 * Plain holder with public fields for report template settings: sort order, extra fields and
 * conditions, table and file names, flags, viewer and format codes, and group settings.
 */
using Allabex.Reports.DomainModels.QueryEdit.Helper;
using System.Collections.Generic;

namespace web_core.Controllers
{
    public class TemplateSettings
    {
        public string SortListString;
        public string DopFields;
        public string DopCond;
        public string TabName;
        public string FileName;
        public bool AddItogField;
        public bool DelDubblString;
        public bool AttachOD;
        public int Viewer;
		public int Format;
		public List<GroupSettings> GroupList;
        public List<string> SortList;
    }
}
