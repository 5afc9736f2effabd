/*
 * Loads a user document for editing and returns it together with its identifier. LoadOutcome gets
 * the document through a DocumentEditAdapter obtained from the base controller, not through the
 * injected UsersTreeAdapter. It then has SchemaInner prepare the outcome's data set, using the
 * session, the object code and the injected DocumentSettingsAdapter.
 */
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Core.Exceptions;
using Allabex;
using Allabex.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Tree;
using web_core.Models;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    public class UsersTreeController : BaseController<UsersTreeController, UsersTreeAdapter>
    {
        /// <summary>
        /// Held only so it can be passed to SchemaInner when a loaded outcome is prepared.
        /// </summary>
        private DocumentSettingsAdapter m_documentSettingAdapter { get; }
        
        public UsersTreeController(UsersTreeAdapter outcomeAdapter, ILogger<BaseController<UsersTreeController, UsersTreeAdapter>> logger, IUserSessionStorage userSessionStorage, DocumentSettingsAdapter documentSettingsAdapter) : base(outcomeAdapter, logger, userSessionStorage)
        {
            m_documentSettingAdapter = documentSettingsAdapter;
        }

        #region Документ юзер


        /// <summary>
        /// Формирование результата для отображения в контроле
        /// </summary>
        public async Task<object> LoadOutcome(DocumentEditIdentifier identifier, string pattern,  CancellationToken cancellationToken = default)
        {
            var args = CreateCommandArguments();

            var outcome = await GetAdapter<DocumentEditAdapter>()
                    .LoadOutcomeAsync(args, identifier, cancellationToken);

            // This must follow the load because it works on the loaded outcome. The call's result
            // is not kept, and the same outcome object is returned below.
            await SchemaInner.PrepareOutcomeDataSetAsync(this.UserSession, identifier.ObjectCode, outcome,
               this.m_documentSettingAdapter,
               cancellationToken);

            // The identifier is sent back to the client as it was received.
            return new { outcome, identifier };
        }

        #endregion
    }
}
