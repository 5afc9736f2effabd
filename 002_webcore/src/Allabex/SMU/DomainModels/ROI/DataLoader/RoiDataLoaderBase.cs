using System;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.SMU.DomainObjects.ROI.DataLoader;

namespace Allabex.SMU.DomainModels.ROI.DataLoader
{
    /// <summary>
    /// Загрузчик сведений об объектах из Росреестр Онлайн в базу.
    /// </summary>
    public abstract class RoiDataLoaderBase
    {
        /// <param name="onCaptcha">Сайт требует пройти тест Тьюринга: изображение, пояснение сайта, ход загрузки.</param>
        /// <param name="onConnectionError">Связь с сайтом потеряна: причина.</param>
        protected RoiDataLoaderBase(Action<byte[], string, string> onCaptcha, Action<string> onConnectionError)
        {
            OnCaptcha = onCaptcha;
            OnConnectionError = onConnectionError;
        }

        protected Action<byte[], string, string> OnCaptcha { get; }

        protected Action<string> OnConnectionError { get; }

        /// <summary>
        /// Читает настройки загрузчика из базы источника: настройки объекта <paramref name="objCode"/>, null — свои.
        /// </summary>
        public abstract void LoadSettings(DataSource dataSource, string objCode);

        /// <summary>
        /// Ищет объекты по условиям и записывает найденное в базу источника.
        /// </summary>
        /// <param name="handler">Получатель хода загрузки; null — ход не сообщается.</param>
        public abstract RoiDataResult Load(DataSource dataSource, PushBackgroundHandler handler, RoiSearchSettings searchSettings);
    }
}
