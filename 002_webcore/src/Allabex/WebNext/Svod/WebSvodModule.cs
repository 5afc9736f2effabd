using Autofac;

namespace Allabex.WebNext.Svod
{
    /// <summary>
    /// Регистрации проекта "Свод" в контейнере.
    /// </summary>
    public class WebSvodModule : Module
    {
    }
}
