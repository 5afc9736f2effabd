// Stand-in for DevExpress.Web.Office.DocumentManager (DevExpress Office controls, which no registry
// serves): holds the hibernation settings that Startup.InitHibernation sets. No documents are opened
// through it in this build.
using System;

namespace DevExpress.Web.Office
{
    public static class DocumentManager
    {
        public static string HibernationStoragePath { get; set; }

        public static bool EnableHibernation { get; set; }

        public static TimeSpan HibernateTimeout { get; set; }

        public static TimeSpan HibernatedDocumentsDisposeTimeout { get; set; }

        public static bool HibernateAllDocumentsOnApplicationEnd { get; set; }
    }
}
