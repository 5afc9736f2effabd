/*
 * Flat data shapes that carry user, database, version, broker and feature-flag values to a client
 * in one object. The three small companion classes nest inside it as MailManager, BPMSManager and
 * DocumentMonitorManager, each pairing its own value with an interval string. Flags are split
 * between int and bool: IsAdm, IsGeneralAdmin, IsVisibleInArm and IsVisibleInUsys are ints, while
 * IsSysAdm, IsDebug and the Use switches are bools.
 */
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.MailManager;

namespace web_core
{
    /// <summary>
    /// Класс со свойствами для клиентской части через ProjectClass.get_base_attributes()
    /// </summary>
    public class ProjectClassDto
    {
        public string ComplexName;
        public int ComplexId;
        public string UserName;
        public int UserID;
        public int IsAdm;
        public int IsGeneralAdmin;
        public bool IsSysAdm;
        public bool IsDebug;
        public string WBVersion;
        public bool HasFileArchive;
        public ProjectClassMailManagerDto MailManager;
        public ProjectClassBPMSManagerDto BPMSManager;
        public ProjectClassDocumentMonitorManagerDto DocumentMonitorManager;
        /// <summary>
        /// Both authorization fields use the same AuthorizationType enum; nothing here keeps them
        /// consistent with each other.
        /// </summary>
        public AuthorizationType AuthorizationMask;
        public AuthorizationType AuthorizationType;
        public DataSourceTypes DBType;
        public string DBServer;
        public string DBName;
        public string DBTextVersion;
        public string UserFullName;
        public string XpksVersion;
        public string DBVersion;
        public string UserOrganization;
        public string UserRegion;
        public string BrokerName;
        public string BrokerPhone;
        public string BrokerWeb;
        public string BrokerEmail;
        public UserSqlDatesPeriodData Dates;
        public bool NewCache;
        public int IsVisibleInArm;
        public int IsVisibleInUsys;
        public bool BudgetHierarchyAvailable;
        public bool UseReportsService;
        public bool UseExternalSources;
        public string ProjectRegion;
        public HtmlResult CheckDbSizeResult;
        public string SupportInfo;
        public bool UseNavigatorEmblem;
        public bool UseScreenshotService;
        public bool IsInsideEnvironment;
    }
    
    public class ProjectClassMailManagerDto
    {
        public MailDbInfo server;
        /// <summary>
        /// interval is a string in all three manager classes; no conversion to a number or time
        /// span happens here.
        /// </summary>
        public string interval;
    }
    
    public class ProjectClassBPMSManagerDto
    {
        public int BPMSEngine;
        public string interval;
    }
    
    public class ProjectClassDocumentMonitorManagerDto
    {
        public int stamp;
        public string interval;
    }
}
