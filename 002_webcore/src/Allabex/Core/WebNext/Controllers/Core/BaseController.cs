using Microsoft.AspNetCore.Mvc;

namespace Allabex.Core.WebNext.Controllers.Core
{
    /// <summary>
    /// Контроллер страниц WebNext.
    /// </summary>
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Ответ 400 с ошибками проверки модели.
        /// </summary>
        protected IActionResult ModelStateError()
        {
            return ValidationProblem(ModelState);
        }
    }
}
