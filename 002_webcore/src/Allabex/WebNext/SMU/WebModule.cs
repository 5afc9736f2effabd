using Autofac;

namespace Allabex.WebNext.SMU
{
    /// <summary>
    /// Регистрации веб-части муниципальных услуг (SMU) в контейнере.
    /// </summary>
    public class WebModule : Module
    {
    }
}
