using Allabex.SMEV.DomainModels.Smev3.Adapter;
using Autofac;
using Autofac.Core.Lifetime;

namespace Allabex.SMEV.DomainModels.Smev3
{
    /// <summary>
    /// Запуск обмена СМЭВ 3: передаёт ему контейнер приложения, из которого берутся части обмена.
    /// </summary>
    public class SmevInitializer
    {
        /// <summary>
        /// Запускает обмен; повторные вызовы с тем же контейнером ничего не меняют. Из области запроса берётся её
        /// корневой контейнер, который живёт дольше запроса.
        /// </summary>
        public void Start(ILifetimeScope scope)
        {
            Smev3AdapterManager.Initialize((scope as LifetimeScope)?.RootLifetimeScope ?? scope);
        }
    }
}
