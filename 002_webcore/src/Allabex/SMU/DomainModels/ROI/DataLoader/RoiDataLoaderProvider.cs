using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;

namespace Allabex.SMU.DomainModels.ROI.DataLoader
{
    /// <summary>
    /// Загрузчики Росреестр Онлайн, настроенные в базе источника.
    /// </summary>
    public static class RoiDataLoaderProvider
    {
        /// <summary>
        /// Загрузчики источника: загрузчик сайта, если в настройках ROI задан его адрес (SERVICE_ADDRESS), иначе ни одного.
        /// </summary>
        public static async Task<IEnumerable<RoiDataLoaderBase>> GetDataLoadersAsync(DataSource dataSource, Action<byte[], string, string> onCaptcha,
            Action<string> onConnectionError)
        {
            var address = await new SettingsAdapter().GetValueAsync(new CommandArguments(dataSource), RoiOnlineDataLoader.SETTINGS_OBJECT,
                RoiOnlineDataLoader.SERVICE_ADDRESS);
            return string.IsNullOrWhiteSpace(address)
                ? Array.Empty<RoiDataLoaderBase>()
                : new RoiDataLoaderBase[] { new RoiOnlineDataLoader(onCaptcha, onConnectionError) };
        }
    }
}
