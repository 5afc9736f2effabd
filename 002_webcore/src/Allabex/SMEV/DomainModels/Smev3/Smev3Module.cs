using Allabex.SMEV.DomainModels.Smev3.Adapter;
using Autofac;
using Microsoft.Extensions.Configuration;

namespace Allabex.SMEV.DomainModels.Smev3
{
    /// <summary>
    /// Регистрации обмена СМЭВ 3: его запуск, данные в базе и сервер СМЭВ 3 по адресу из настроек
    /// (Smev3:Address, для тестовой среды — Smev3:TestAddress).
    /// </summary>
    public class Smev3Module : Module
    {
        private readonly bool m_useTestEnvironment;

        /// <param name="useTestEnvironment">Обмен с тестовой средой СМЭВ 3.</param>
        public Smev3Module(bool useTestEnvironment)
        {
            m_useTestEnvironment = useTestEnvironment;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SmevInitializer>().AsSelf().SingleInstance();
            builder.RegisterType<Smev3Adapter>().AsSelf().InstancePerDependency();
            builder.Register(context => new Smev3Transport(context.Resolve<IConfiguration>()[m_useTestEnvironment ? "Smev3:TestAddress" : "Smev3:Address"]))
                .AsSelf()
                .SingleInstance();
        }
    }
}
