using Allabex.Webservice.Lib;

namespace Allabex.WebNext
{
    /// <summary>
    /// Узел приложений WebNext; проекты задают в наследниках свои настройки и модули.
    /// </summary>
    public abstract class WebNextAppBuilder : BaseWebAppBuilder
    {
    }
}
