/*
 * Loads a BPMN route for editing. It fetches the outcome through the adapter, then runs
 * BPMNDataPreparer in order: schema preparation first, then identifier and link preparation. It
 * reports whether the route is a system route and whether it is read-only.
 */
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.Projects;

namespace web_core.Models.BPMN
{
    public class BPMNLoader
    {
        private BPMNAdapter _adapter;
        private DocumentSettingsAdapter _settingsAdapter;
        private BPMNIdentifier _identifier;
        private UserSession _user;

        public BPMNLoader(BPMNAdapter bpmnAdapter, DocumentSettingsAdapter settingsAdapter, UserSession user, BPMNIdentifier identifier)
        {
            _adapter = bpmnAdapter;
            _settingsAdapter = settingsAdapter;
            _identifier = identifier;
            _user = user;
        }

        public async Task<BPMNLoaderLoadResult> Load(CancellationToken cancellationToken)
        {
            var outcome = await _adapter.LoadOutcomeAsync(new CommandArguments(_user.DataSource), _identifier, cancellationToken);

            var dataPreparer = new BPMNDataPreparer(_identifier, outcome, _user, _settingsAdapter);
            await dataPreparer.PrepareOutcomeDataSet(cancellationToken);

            dataPreparer.PrepareData();

            // This runs after PrepareData, so it sees the link that may have been taken from the
            // head row.
            var isSystemRoute = dataPreparer.IsSystemRoute();
            // System routes are always read-only. Otherwise an access flag above 1 makes the route
            // read-only, so a flag of 2 locks it and a flag of 1 leaves it editable.
            var isReadOnly = isSystemRoute || outcome.AccessFlag > 1;

            return new BPMNLoaderLoadResult
            {
                IsSystemRoute = isSystemRoute,
                IsReadOnly = isReadOnly,
                Outcome = outcome
            };
        }
    }

    /// <summary>
    /// Plain result holder filled by Load.
    /// </summary>
    public class BPMNLoaderLoadResult
    {
        public bool IsSystemRoute;
        public bool IsReadOnly;
        public DocumentEditOutcome Outcome;
    }
}
