using System;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.Adapters;

namespace Allabex.Meta.Images
{
    /// <summary>
    /// Готовит загрузчик файлов (<see cref="FileLoader"/>) источника данных по настройкам его файлового хранилища.
    /// </summary>
    public class ImagesLoaderInitializer
    {
        private readonly ImagesListAdapter m_imagesListAdapter;

        public ImagesLoaderInitializer(ImagesListAdapter imagesListAdapter)
        {
            m_imagesListAdapter = imagesListAdapter ?? throw new ArgumentNullException(nameof(imagesListAdapter));
        }

        /// <summary>
        /// Задаёт загрузчик файлов источника: по настройкам <paramref name="settings"/>, а без них — по настройкам
        /// хранилища, прочитанным из источника.
        /// </summary>
        public void Initialize(ImagesSettings settings, DataSource dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException(nameof(dataSource));
            }

            settings ??= m_imagesListAdapter.GetSettingsAsync(new CommandArguments(dataSource) { Arguments = new object[] { null, true } })
                .GetAwaiter().GetResult();
            FileLoader.Register(dataSource, new FileLoader(settings));
        }
    }
}
