using Autofac;

namespace Allabex.WebNext.MSS
{
    /// <summary>
    /// Регистрации веб-части проектов "Собственность" и "Самоуправление" (MSS) в контейнере.
    /// </summary>
    public class WebModule : Module
    {
    }
}
