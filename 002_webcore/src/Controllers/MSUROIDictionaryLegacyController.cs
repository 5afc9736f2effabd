/*
 * Serves the same RosreestrOnlineInfoIdentifier dictionary requests through the older
 * DictionaryController pipeline, which works with SqlCache, signalRRid and per-client checked
 * state. Init, Valid and Refresh each call RoiDictModel.NormalizeObjectParameters on the
 * identifier before handing every argument to the matching base method.
 */
namespace web_core.Controllers;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.Service;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.MSS.DomainObjects.Adapters;
using Allabex.MSS.DomainObjects.OutcomeIdentifiers;
using Microsoft.Extensions.Logging;
using web_core.Models;
using web_core.MSU.Models;
using static Allabex.Meta.Service.ListCache.Models.QueryModelCommon;

public class MSUROIDictionaryLegacyController : Controllers.DictionaryController
{
    private readonly RoiDictModel m_roiDictModel;

    public MSUROIDictionaryLegacyController(DictionaryAdapter outcomeAdapter,
        DocumentListLoaderTPL<DictionaryAdapter> dataLoader,
        ListCacheModel listCacheModel,
        ISessionStorage sessionStorage,
        IUserSessionStorage userSessionStorage,
        ILogger<DocumentListController<DictionaryController, DictionaryAdapter>> logger,
        TasksModuleAdapter tasksModuleAdapter)
        : base(outcomeAdapter, dataLoader, listCacheModel, sessionStorage, userSessionStorage, logger)
    {
        // This model is used only for normalizing identifiers. The tasks adapter is not stored in
        // a field here.
        m_roiDictModel = new RoiDictModel(tasksModuleAdapter);
    }

    public async Task<ListResult> Init(CancellationToken token,
        RosreestrOnlineInfoIdentifier identifier, SqlCache cache, string? signalRRid,
        Dictionary<string, object>? AddModes, Dictionary<object, int>? checkedOnClient,
        string relationColumn, List<string>? noCacheColumns,
        string? idProperty, string customFilter, string? rou = null,
        Dictionary<string, object>? addInitParams = null)
    {
        // Normalizing first means the base class builds its query from the adjusted object
        // parameters.
        m_roiDictModel.NormalizeObjectParameters(identifier);

        // The trailing false is an extra base parameter that this endpoint does not expose. Every
        // other argument is forwarded unchanged.
        return await base.Init(token, identifier, cache, signalRRid, AddModes, checkedOnClient,
            relationColumn, noCacheColumns, idProperty, customFilter, rou, addInitParams, false);
    }

    public async Task<object> Valid(CancellationToken cancellationToken,
        RosreestrOnlineInfoIdentifier identifier,
        string? signalRRid, Dictionary<string, object>? AddModes,
        string? idProperty)
    {
        // Validation sees the same normalized identifier that Init used, so both work from
        // matching parameters.
        m_roiDictModel.NormalizeObjectParameters(identifier);
        return await base.Valid(cancellationToken, identifier, signalRRid, AddModes, idProperty);
    }

    public async Task<object> Refresh(CancellationToken cancelToken, // fyi: Добавлен cancelToken для корректной отмены запросов
        RosreestrOnlineInfoIdentifier identifier,
        SqlCache cache, string filters,
        string filtersUnion, Sorter[]? sorters, string? signalRRid,
        Dictionary<string, object>? AddModes,
        Dictionary<object, int>? checkedOnClient,
        List<string>? noCacheColumns, string? customFilter,
        string? idProperty, string? rou)
    {
        // Refresh normalizes again because each request arrives with a new identifier from the
        // client.
        m_roiDictModel.NormalizeObjectParameters(identifier);
        return await base.Refresh(cancelToken, identifier, cache, filters, filtersUnion, sorters, signalRRid,
            AddModes, checkedOnClient, noCacheColumns, customFilter, idProperty, rou);
    }
}
