/*
 * Serves dictionary list requests whose identifier is a RosreestrOnlineInfoIdentifier. Init, Valid
 * and Refresh first pass the identifier to the shared RoiDictModel for NormalizeObjectParameters
 * and then delegate to the base list controller. DataLoad hands the request to the same model and
 * reports the outcome as a success flag and message. LoadDictValues runs one DICTIONARY_VALUES
 * query per requested parameter code and returns link/code/name rows. ObjectsDictsSave forwards
 * edited values to the tasks module adapter.
 */
namespace web_core.Controllers;

using Allabex.Meta.DomainObjects;
using Microsoft.Extensions.Logging;
using web_core.Models;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.Report;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.MSS.DomainObjects.OutcomeIdentifiers;
using Allabex.MSS.DomainObjects.Adapters;
using System.Collections.Generic;
using System.Data;
using Allabex.MSS.Utils.Utils;
using web_core.MSU.Models;
using System.Threading;
using System.Threading.Tasks;

public class MSUROIDictionaryController : ListDictController
{
    private readonly TasksModuleAdapter m_tasksModuleAdapter;
    private readonly RoiDictModel m_roiDictModel;

    public MSUROIDictionaryController(
        ListCacheModel listCacheModel,
        ISessionStorage sessionStorage,
        IUserSessionStorage userSessionStorage,
        ILogger<ListController> logger,
        DocumentListSchemaAdapter documentListSchemaAdapter,
        DictionaryAdapter adapter,
        TasksModuleAdapter tasksModuleAdapter)
        :base (listCacheModel, sessionStorage, userSessionStorage, logger, documentListSchemaAdapter, adapter)
    {
        m_tasksModuleAdapter = tasksModuleAdapter;

        // The model is built from the same adapter that ObjectsDictsSave uses, so loading,
        // normalization and saving all go through one adapter instance.
        m_roiDictModel = new RoiDictModel(tasksModuleAdapter);
    }

    public async Task<object> DataLoad(
        RosreestrOnlineInfoIdentifier identifier,
        CancellationToken cancellationToken = default)
    {
        var dataResult = await m_roiDictModel.DataLoadAsync(
            DataSource, identifier, cancellationToken);

        // Success needs both no cancellation and an empty message. For example, Cancel false with
        // Message "x" gives success false, and Cancel true with an empty message also gives false.
        var success = !dataResult.Cancel && string.IsNullOrEmpty(dataResult.Message);
        return new { success = success, message = dataResult.Message };
    }

    public async Task<ListResult> Init(
        CancellationToken cancellationToken,
        RosreestrOnlineInfoIdentifier identifier,
        Dictionary<string, object>? AddModes = null,
        Dictionary<string, object>? addInitParams = null,
        string? relationColumn = null,
        ReportObjectUser? rou = null,
        string? checkedOnClient = null,
        Dictionary<string, ExtColumnFilter>? filters = null,
        string? filtersUnion = null,
        Sorter[]? sort = null,
        string? clientListId = null)
    {
        // Normalization runs before delegation so that base.Init works with the normalized
        // identifier. Valid and Refresh repeat the same step for the same reason.
        m_roiDictModel.NormalizeObjectParameters(identifier);

        return await base.Init(cancellationToken, identifier, AddModes, addInitParams,
            relationColumn, rou, checkedOnClient, filters, filtersUnion, sort, clientListId);
    }

    public async Task<object> Valid(
        CancellationToken cancellationToken,
        RosreestrOnlineInfoIdentifier identifier,
        Dictionary<string, object>? AddModes,
        Dictionary<string, object>? addInitParams = null)
    {
        m_roiDictModel.NormalizeObjectParameters(identifier);

        return await base.Valid(cancellationToken, identifier, AddModes, addInitParams);
    }

    public object Refresh(
        CancellationToken cancellationToken,
        string cache,
        RosreestrOnlineInfoIdentifier identifier,
        long offset = 0,
        int limit = 0,
        Dictionary<string, object>? addInitParams = null)
    {
        m_roiDictModel.NormalizeObjectParameters(identifier);

        return base.Refresh(cancellationToken, cache,
            identifier, offset, limit, addInitParams);
    }

    public async Task<object> LoadDictValues(List<Dictionary<string, string>> dicts, CancellationToken cancellationToken)
    {
        var values = new List<object>();
        // Each request must contain the keys "DictParamCode" and "SearchText", or the indexer
        // throws. Results keep the order of the input, with one entry per request, and an entry
        // may be null.
        foreach (var dict in dicts)
        {
            var objectParameters = new Allabex.Core.Collections.SerializableStringDictionary
            {
                { "@cParamCode", dict["DictParamCode"] }
            };
            // The parameter code travels as the "@cParamCode" object parameter. The search text is
            // set through the DocumentListFilterData view of the new DictionaryFilterData.
            var identifier = new DictionaryIdentifier("DICTIONARY_VALUES", new Allabex.Core.DomainObjects.MacroKey())
            {
                LoadDataFromServer = true,
                FilterData = new Allabex.Meta.DomainObjects.OutcomeFilters.DictionaryFilterData(),
                ObjectParameters = objectParameters
            };
            ((Allabex.Meta.DomainObjects.OutcomeFilters.DocumentListFilterData)identifier.FilterData).SearchText = dict["SearchText"];
            var arguments = new CommandArguments(UserSession.DataSource);
            // Queries are awaited one after another, so the total time grows with the number of
            // requests.
            var outcome = await GetAdapter<DictionaryAdapter>().LoadOutcomeAsync(arguments, identifier, cancellationToken);
            values.Add(GetDictValues(outcome));
        }
        return values;
    }


    private List<object>? GetDictValues(DocumentListOutcome outcome)
    {
        var values = new List<object>();
        var tables = outcome.Data?.Tables;
        // Without any table the method returns null rather than an empty list. Otherwise it reads
        // only the first table.
        if (tables == null || tables.Count == 0) return null;

        foreach (DataRow row in outcome.Data.Tables[0].Rows)
        {
            // Each row yields link as an int and code and name as strings.
            if (row == null) continue;
            var rowDictionary = new Dictionary<string, object>()
            {
                { "link", ObjectUtils.To<int>(row["link"]) },
                { "code", ObjectUtils.To<string>(row["code"]) },
                { "name", ObjectUtils.To<string>(row["name"]) },
            };
            values.Add(rowDictionary);
        }
        return values;
    }

    public async Task<object> ObjectsDictsSave(List<TasksModuleAdapter.ObjectDictValue> list,
        CancellationToken cancellationToken = default)
    {
        // A null or empty list returns true without reaching the adapter.
        if (list == null || list.Count == 0) return true;

        // The whole list is passed as a single argument, so the adapter receives every value in
        // one call.
        var arguments = new CommandArguments(UserSession.DataSource)
        {
            Arguments = new object[] { list }
        };

        await m_tasksModuleAdapter.ObjectsDictsSaveAsync(arguments, cancellationToken);

        // True is returned only after the save completes. If the save throws, the exception
        // propagates to the caller instead of producing a result.
        return true;
    }

}
