/*
 * Satisfies IMaketWidgetModel, the interface Program registers it under, without touching any
 * data. Its get-only properties have no initializers and keep default values, and the settable
 * ones hold whatever callers assign.
 */
using Allabex.Core.Data;
using Allabex.Core.Data.DataSchema;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Cache;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects;
using Allabex.Core.Identifiers;
using Allabex.DbClient;

namespace Allabex.WebNext.IDM;

public partial class DummyWidgetModel : IMaketWidgetModel
{
    public DataSource DataSource { get; }
    public ConnectionSettings ConnectionSettings { get; }
    public DataSourceTypes DataSourceType { get; }
    public EntityIdentifier EntityID { get; }
    public IOutcomeIdentifier OutcomeIdentifier { get; }
    public IOutcome Outcome { get; set; }
    public CommandArguments LoadCommandArguments { get; }
    public IModelKey Key { get; set; }
    public IModelDepot ModelDepot { get; set; }
    public ICacheHelper CacheHelper { get; set; }

    /// <summary>
    /// Ignores widgetSquery and the token, and returns a completed task holding a new, empty
    /// outcome.
    /// </summary>
    public Task<SchemableRelationalOutcome> RefreshWidget(WidgetSquery widgetSquery,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new SchemableRelationalOutcome());
    }
}
