/*
 * Returns the status of a task by its id for the caller's ClientId from the base controller,
 * passing the shared session storage to TaskClient.GetStatus.
 */
using Allabex.Core.DomainObjects;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    public class PollController : BaseController<PollController>
    {
        private readonly Models.ISessionStorage m_sessionStorage;

        public PollController(ILogger<PollController> logger, Models.ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
            m_sessionStorage = sessionStorage;
        }

        public object GetStatus(string taskId)
        {
            return TaskClient.GetStatus(taskId, ClientId, m_sessionStorage);
        }
    }
}
