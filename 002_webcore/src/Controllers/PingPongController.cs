/*
 * Builds reply objects that tell the client what to do next. TuneResult wraps the given parameters
 * and can name a client-side method to call. When a next server method is also given, it adds that
 * method's URL path and its parameter names, both found by reflection on the running controller's
 * type. The concrete PingPongController simply closes the generic base over itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    public class PingPongController : web_core.Controllers.PingPongController<PingPongController>
    {
        public PingPongController(ILogger<PingPongController> logger, IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        { }
    }

    public abstract class PingPongController<TDerivedController> : BaseController<PingPongController<TDerivedController>> where TDerivedController : PingPongController<TDerivedController>
    {
        private Type m_Type;

        /// <summary>
        /// The runtime type is cached on first use, so names and method lookups come from the
        /// most-derived controller rather than this base class.
        /// </summary>
        private Type Type
        {
            get => m_Type ?? (m_Type = GetType());
            set => m_Type = value;
        }

        protected PingPongController(ILogger<PingPongController<TDerivedController>> logger, IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
        }


        private string GetNextName(string methodName)
        {
            // Every occurrence of "Controller" in the type name is removed; for example type
            // PingPongController and method "Step" give "/PingPong/Step".
            return String.Format("/{0}/{1}", Type.Name.Replace("Controller", ""), methodName);
        }

        private List<string> GetListParams(string methodName)
        {
            // GetMethod finds public methods by name only. A missing method returns null, which
            // then fails on GetParameters, and overloaded names raise an ambiguous-match error.
            var methodInfo = Type.GetMethod(methodName);
            var paramInfos = methodInfo.GetParameters();
            var result = new List<string>();
            foreach (var paramInfo in paramInfos)
            {
                result.Add(paramInfo.Name);
            }
            return result;
        }

        protected object TuneResult(Dictionary<string, object> res, string jsMethodName, string nextMethodName)
        {
            // "next" and "nextParamNames" are added only when both jsMethodName and nextMethodName
            // are non-empty; without jsMethodName the reply holds only "params".
            var result = new Dictionary<string, object> {{"params", res}};
            if (!String.IsNullOrEmpty(jsMethodName))
            {
                result.Add("method", jsMethodName);
                if (!String.IsNullOrEmpty(nextMethodName))
                {
                    result.Add("next", GetNextName(nextMethodName));
                    result.Add("nextParamNames", GetListParams(nextMethodName));
                }
            }
            return result;
        }
    }
}
