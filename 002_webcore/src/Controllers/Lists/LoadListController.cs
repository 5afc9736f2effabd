/*
 * Loads document lists through a document-list adapter, either straight from the identifier or
 * after first registering the identifier's links. The non-generic class fixes the adapter to
 * DictionaryAdapter, while the generic one accepts any DocumentListAdapter subtype. LoadListDirect
 * sends the links to InsertSysLinksAsync and replaces them on the identifier with the returned id
 * as the @SRID parameter. It then loads the list with the same command arguments.
 */
using Microsoft.Extensions.Logging;

using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.Utils;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Service.ListCache.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using web_core.Models;
using System.Collections.Generic;

namespace web_core.Controllers.Lists
{
  /// <summary>
  /// Fixes the adapter type argument to DictionaryAdapter.
  /// </summary>
  public class LoadListController : LoadListController<DictionaryAdapter>
  {
    public LoadListController(DictionaryAdapter outcomeAdapter, ILogger<BaseController<LoadListController<DictionaryAdapter>, DictionaryAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }
  }

	public class LoadListController<TOutcomeAdapter> : BaseController<LoadListController<TOutcomeAdapter>, TOutcomeAdapter> where TOutcomeAdapter : DocumentListAdapter
  {
		public LoadListController(TOutcomeAdapter outcomeAdapter, ILogger<BaseController<LoadListController<TOutcomeAdapter>, TOutcomeAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }

    public async Task<DocumentListOutcome> LoadList(DocumentListIdentifier identifier, CancellationToken cancellationToken)
		{
			var args = CreateCommandArguments();
			return await OutcomeAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
		}

		/// <summary>
		/// Создаёт справочник без регистрации структуры для кеширования  
		/// </summary>
		public async Task<object> LoadListDirect(DocumentListIdentifier identifier, CancellationToken cancellationToken)
		{

			var links = identifier.Links;
			var ca = CreateCommandArguments();
			// A fresh Guid is sent with the links. The GuidResult that comes back is what
			// identifies them afterwards.
			var res = await OutcomeAdapter.InsertSysLinksAsync(ca, Guid.NewGuid(), links, cancellationToken);
			// From here on the identifier passed to the load carries the link set only through
			// @SRID.
			identifier.Links = null;
			// A parameter dictionary is created only when the identifier arrived without one.
			identifier.ObjectParameters ??= new SerializableStringDictionary();
			// The same GuidResult is later stored as the outcome's Rid.
			identifier.ObjectParameters.Dictionary.Add("@SRID", res.GuidResult);
			var listOutcome = await OutcomeAdapter.LoadOutcomeAsync(ca, identifier, cancellationToken);
			listOutcome.Rid = res.GuidResult;
			// Settings is a new default DocumentSettingsOutcome, since no settings are loaded on
			// this path.
			return new ListResult { Settings = new DocumentSettingsOutcome(), DataModel = listOutcome, Identifier = identifier };
		}
	}
}
