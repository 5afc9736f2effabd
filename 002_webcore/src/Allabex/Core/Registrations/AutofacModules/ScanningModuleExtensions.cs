using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Caching;
using Allabex.Meta.Service;
using Allabex.Meta.Service.ListCache.Models;
using Autofac;
using CacheManager.Core;

namespace Allabex.Core.Registrations.AutofacModules
{
    /// <summary>
    /// Регистрация типов платформы из сборок, имена которых подходят под шаблон.
    /// </summary>
    public static class ScanningModuleExtensions
    {
        /// <summary>
        /// Загружает подходящие сборки из папки приложения и регистрирует их адаптеры, поставщики
        /// моделей, общую модель кэша списков, службы WebNext и IDM, а также менеджеры кэша через <see cref="IAsyncCacheFactory"/>.
        /// </summary>
        public static void RegisterScanningModule(this ContainerBuilder builder, RegistrationContext context)
        {
            // The assembly list is built once, so both scans below see the same set and the
            // directory is read only once.
            var assemblies = FindAssemblies(context).ToArray();

            builder.RegisterAssemblyTypes(assemblies)
                .Where(type => typeof(IAdapter).IsAssignableFrom(type) && !type.IsAbstract)
                .AsSelf()
                .InstancePerDependency();

            // A namespace prefix match also takes nested namespaces. These types are resolvable as
            // themselves and through every interface they implement, with one instance per
            // lifetime scope.
            builder.RegisterAssemblyTypes(assemblies)
                .Where(type => type.Namespace != null && (type.Namespace.StartsWith("Allabex.Core.WebNext.Models", StringComparison.Ordinal) || type.Namespace.StartsWith("Allabex.IDM.Web.Services", StringComparison.Ordinal)))
                .AsSelf()
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();

            builder.RegisterGeneric(typeof(ModelProvider<>)).AsSelf().SingleInstance();

            builder.RegisterType<ListCacheModel>().AsSelf().SingleInstance();

            builder.RegisterGeneric(typeof(DocumentListLoaderTPL<>)).AsSelf().InstancePerDependency();

            // Each closed IAsyncCacheManager<T> comes from calling the factory's generic Create
            // with the same type arguments through reflection. SingleInstance keeps one manager
            // per T for the container's lifetime.
            builder.RegisterGeneric((componentContext, types) =>
                {
                    var factory = componentContext.Resolve<IAsyncCacheFactory>();
                    return typeof(IAsyncCacheFactory).GetMethod(nameof(IAsyncCacheFactory.Create)).MakeGenericMethod(types).Invoke(factory, null);
                })
                .As(typeof(IAsyncCacheManager<>))
                .SingleInstance();
        }

        private static IEnumerable<Assembly> FindAssemblies(RegistrationContext context)
        {
            // A null pattern matches every name. The pattern is not anchored, so it matches
            // anywhere in the name unless it carries its own ^ and $.
            var pattern = new Regex(context.AssemblyPattern ?? ".*");
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).ToList();

            if (!string.IsNullOrEmpty(context.AssemblyDirectoryPath) && Directory.Exists(context.AssemblyDirectoryPath))
            {
                foreach (var file in Directory.GetFiles(context.AssemblyDirectoryPath, "*.dll"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The file name is compared with the names of loaded assemblies. This keeps an
                    // assembly already in the domain from being loaded a second time from disk.
                    if (pattern.IsMatch(name) && loaded.All(assembly => assembly.GetName().Name != name))
                    {
                        loaded.Add(Assembly.LoadFrom(file));
                    }
                }
            }

            // Assemblies that were already loaded pass through the same filter. Dynamic assemblies
            // were excluded earlier.
            return loaded.Where(assembly => pattern.IsMatch(assembly.GetName().Name ?? string.Empty)).Distinct();
        }
    }
}
