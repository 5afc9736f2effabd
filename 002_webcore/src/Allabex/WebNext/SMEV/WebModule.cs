using Autofac;

namespace Allabex.WebNext.SMEV
{
    /// <summary>
    /// Регистрации веб-части обмена СМЭВ в контейнере.
    /// </summary>
    public class WebModule : Module
    {
    }
}
