/*
 * Saves access-right changes for one object by passing the object code, rid, the lists of link ids
 * to insert and delete, and the mode to the document-list adapter's SetAccessAsync. The adapter is
 * called only when at least one list has entries. Otherwise an empty SaveResult is returned.
 */
using Microsoft.Extensions.Logging;

using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Controllers.Lists
{
  public class AccessSettingListController : BaseController<AccessSettingListController, DocumentListAdapter>
	{
		public AccessSettingListController(DocumentListAdapter outcomeAdapter, IUserSessionStorage userSessionStorage, ILogger<AccessSettingListController> logger): base(outcomeAdapter, logger, userSessionStorage) { }

    /// <summary>
    /// Устанавливает настройки прав на объекте
    /// </summary>
    public async Task<object> SaveAccessSettings(CancellationToken cancellationToken, string rid, List<int> insLinks, List<int> delLinks, string mode, string objCode)
    {
      // With insLinks = [5] and delLinks empty, the count check below is true and the adapter
      // runs. With both lists empty it returns a new SaveResult without calling the adapter.
      var userSession = UserSession;
      //если есть что записывать:
      return insLinks.Count > 0 || delLinks.Count > 0 ? await OutcomeAdapter.SetAccessAsync(CreateCommandArguments(objCode, rid, insLinks, delLinks, mode), cancellationToken) : new SaveResult();

    }
  }
}
