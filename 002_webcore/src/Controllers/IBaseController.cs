using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;

namespace web_core.Controllers
{
    /// <summary>
    /// Контроллер, которому диспетчер /Core/Load передаёт сессию, клиента и параметры вызова.
    /// </summary>
    public interface IBaseController : IDisposable
    {
        IDictionary<string, object> AllParams { get; set; }

        ControllerContext ControllerContext { get; }

        UserSession UserSession { get; set; }

        string ClientId { get; set; }

        string SignalRRid { get; set; }

        string IdObjX { get; set; }
    }
}
