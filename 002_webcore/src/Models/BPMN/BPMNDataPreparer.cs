/*
 * Prepares a loaded BPMN route outcome for editing. The head table "bpms_router" and its first row
 * are looked up lazily and reused, so every method works on the same head row.
 * PrepareOutcomeDataSet hands schema preparation to SchemaInner. PrepareData then turns copy mode
 * into a new-record link and copies the head row's link into both identifier and outcome.
 * IsSystemRoute reads the same row together with the resulting link.
 */
using Allabex.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Logic;
using Allabex.Meta;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Logic;
using Allabex.Meta.Projects;
using Allabex.WCF.UploadService.Common;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects;

namespace web_core.Models.BPMN
{
    public class BPMNDataPreparer
    {
        private readonly UserSession _user;
        private readonly DocumentSettingsAdapter _adapter;

        private readonly BPMNIdentifier _identifier;
        private readonly DocumentEditOutcome _outcome;
        private DataTable _headTable;
        /// <summary>
        /// When the data set has no such table the field stays null, so the lookup is repeated on
        /// each access.
        /// </summary>
        private DataTable HeadTable => _headTable ?? (_headTable = _outcome.Data.Tables["bpms_router"]);

        private DataRow _headRow;
        /// <summary>
        /// Null when the table is missing or has no rows; the first row is treated as the route
        /// head.
        /// </summary>
        private DataRow HeadRow => _headRow ?? (_headRow = HeadTable != null ? HeadTable.Rows.Count > 0 ? HeadTable.Rows[0] : null : null);

        public BPMNDataPreparer(BPMNIdentifier identifier, DocumentEditOutcome outcome, UserSession user, DocumentSettingsAdapter settingsAdapter)
        {
            _identifier = identifier;
            _outcome = outcome;
            _user = user;
            _adapter = settingsAdapter;
        }

        public void SetOutcomeLink(string link)
        {
            if (HeadRow != null && HeadTable.Columns.Contains("link"))
            {
                HeadRow["link"] = link;
            }
        }

        public bool IsSystemRoute()
        {
            var isSystemRoute = false;
            if (HeadRow != null && HeadTable.Columns.Contains("router_code"))
            {
                string routerCode = HeadRow["router_code"].ToString();
                // A link that is not an integer parses to 0, so it never counts as a system route.
                // Example: link "15" with router_code "sys_approve" gives true, while link "-1000"
                // gives false.
                int.TryParse(_identifier.Link, out var link);

                isSystemRoute = link > 0 && routerCode.ToUpper().StartsWith("sys_".ToUpper());
            }
            return isSystemRoute;
        }

        public async Task PrepareOutcomeDataSet(CancellationToken cancellationToken)
        {
            await SchemaInner.PrepareOutcomeDataSetAsync(_user, _identifier.ObjectCode, _outcome, _adapter, cancellationToken);
        }

        public void PrepareData()
        {
            // The identifier is prepared first because PrepareOutcome reads _identifier.Link
            // afterwards.
            PrepareIdentifier();
            PrepareOutcome();
        }

        private void PrepareOutcome()
        {
            if (HeadTable != null && HeadRow != null)
            {
                if (HeadTable.Columns.Contains("link"))
                {
                    string routerLink = HeadRow["link"].ToString();
                    if(!string.IsNullOrEmpty(routerLink))
                    {
                        _identifier.Link = routerLink;
                        _outcome.Link = routerLink;
                    }

                    // Link must hold an integer here. A negative link, such as "-1000" left in
                    // place after a copy, gets a fresh guid so the row has its own identity.
                    if(int.Parse(_identifier.Link) < 0)
                    {
                        HeadRow["guid"] = Guid.NewGuid().ToString();
                    }
                }
            }
        }

        private void PrepareIdentifier()
        {
            // Copy mode is replaced by the BPMNMode text, and the link is set to "-1000".
            // PrepareOutcome keeps that value only if the head row's link is empty.
            if (_identifier.FilterData.CMode == "copy")
            {
                _identifier.FilterData.CMode = _identifier.BPMNMode.ToString();
                _identifier.Link = "-1000";
            }
        }
    }
}
