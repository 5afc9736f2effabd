/*
 * Exposes SMEV 3 operations as controller actions. Each action passes the object code and link
 * list, with the current session's data source, to Smev3AdapterManager, then renders the returned
 * result as an HTML protocol through Smev3. The constructor starts the SmevInitializer with the
 * Autofac lifetime scope each time the controller is constructed.
 */
using Autofac;
using Allabex.Core.DomainObjects;
using Allabex.SMEV.DomainModels.Smev3;
using Allabex.SMEV.DomainModels.Smev3.Adapter;
using Allabex.SMEV.DomainObjects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using web_core.SMEV.Models;

namespace web_core.Controllers
{
    public class SMEVController : BaseController<SMEVController>
    {
        public SMEVController(ILogger<SMEVController> logger, IUserSessionStorage userSessionStorage, ILifetimeScope container ,SmevInitializer smevInitializer) : base (logger, userSessionStorage)
        {
            smevInitializer.Start(container);
        }

        public object Test()
        {
            return "I am SMEV controller";
        }

        public HtmlResult Smev3SendRequest(string objCode, List<string> links)
        {
            var ret = Smev3AdapterManager.SendRequest(null, UserSession.DataSource, objCode, links);
            return Smev3.MakeSendProtocol(ret);
        }

        public HtmlResult Smev3SendResponse(string objCode, List<string> links)
        {
            var ret = Smev3AdapterManager.SendResponse(null, UserSession.DataSource, objCode, links);
            return Smev3.MakeSendProtocol(ret);
        }

        public HtmlResult Smev3ShowResponse(string objCode, List<string> links, string showResponseModeString)
        {
            ShowResponseMode showResponseMode;
            // The mode name is matched ignoring case, so "BASENDX" also parses; a null or
            // unrecognised string falls back to baseNdx instead of failing the request.
            if(!ShowResponseMode.TryParse(showResponseModeString, true, out showResponseMode))
            {
                showResponseMode = ShowResponseMode.baseNdx;
            }

            // The parsed mode goes to the adapter with the same arguments the send actions use.
            List<Smev3RequestInfo> ret = Smev3AdapterManager.ShowResponse(null, UserSession.DataSource, objCode, links, showResponseMode);
            return Smev3.GetSmev3ShowResponseProtocol(ret);
        }
    }
}
