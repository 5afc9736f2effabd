/*
 * Empty adapter type with only a parameterless constructor that does nothing, so creating one
 * holds no state and has no effect.
 */
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.DomainObjects.SqlAdmin;
using Allabex.Core.DomainObjects.SqlAdmin.ServerErrorLogs;
using Allabex.Core.DomainObjects.Workflow;
using web_core.Models;

namespace web_core.Adapters
{
    public class WebWidgetAdapter
    {
        public WebWidgetAdapter()
        { 
            
        }

    }
}
