/*
 * Fetches Rosreestr Online data for an identifier by trying, in turn, the loaders that
 * RoiDataLoaderProvider returns. Each try clones the identifier's search settings and lets the
 * loader load its own settings. For address searches it also fills the clone with the parts parsed
 * by the tasks module's address parser before calling the loader's Load. The captcha and
 * connection-loss callbacks given to the provider both throw SoftException.
 * NormalizeObjectParameters is separate: it copies the identifier's search numbers into the
 * "CAD_NUM" object parameter.
 */
using Allabex.Core.Data;
using Allabex.Core.Extensions;
using Allabex.Core.Multithreading;
using Allabex.MSS.DomainObjects;
using Allabex.MSS.DomainObjects.Adapters;
using Allabex.MSS.DomainObjects.Data;
using Allabex.MSS.DomainObjects.OutcomeIdentifiers;
using Allabex.MSS.Utils.Utils;
using Allabex.SMU.DomainModels.ROI.DataLoader;
using Allabex.SMU.DomainObjects.Extensions;
using Allabex.SMU.DomainObjects.ROI.DataLoader;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.MSU.Models
{
    public class RoiDictModel
    {
        private readonly TasksModuleAdapter m_tasksModuleAdapter;
        public RoiDictModel(TasksModuleAdapter tasksModuleAdapter)
        {
            m_tasksModuleAdapter = tasksModuleAdapter;
        }

        /// <summary>
        /// Обрабатывает входящие параметры и записывает их в объект идентификатора
        /// </summary>
        /// <param name="identifier"></param>
        public void NormalizeObjectParameters(RosreestrOnlineInfoIdentifier identifier)
        {
            // A null SearchSettings or a null or empty Numbers list leaves the identifier
            // unchanged.
            var cad = identifier.SearchSettings?.Numbers;
            if (cad != null && cad.Count > 0)
                identifier.AddObjectParameter("CAD_NUM",identifier.SearchSettings?.Numbers);
        }
        private async Task configureSearchAsync(DataSource dataSource, RoiDataLoaderBase loader, RoiSearchSettings searchSettings, RosreestrOnlineInfoIdentifier identifier,  CancellationToken cancellationToken = default)
        {
            // Settings are reloaded for every loader and every search type, with null as the
            // second argument.
            loader.LoadSettings(dataSource, null);
            
            //разбор адреса
            if (searchSettings.SearchType == RoiSearchType.ByAddress)
            {
                // The parser gets identifier.Address, while the parsed parts are written to the
                // cloned settings.
                DataResult dataResult = await m_tasksModuleAdapter.AddressParserAsync(new CommandArguments(dataSource) { Arguments =  new object[] { identifier.Address }}, cancellationToken);
                DataTable dataAddress = dataResult.Data.Tables[0];
                // Only the first row is read; a result without a table or row throws, and the
                // exception leaves DataLoadAsync.
                searchSettings.SubjectOkato = dataAddress.Rows[0]["region_okato"].To<string>();
                searchSettings.RayonOkato = dataAddress.Rows[0]["rayon_okato"].To<string>();
                searchSettings.NPunktType = dataAddress.Rows[0]["npunkt_socr"].To<string>();
                searchSettings.NPunktOkato = dataAddress.Rows[0]["npunkt_okato"].To<string>();
                searchSettings.StreetType = dataAddress.Rows[0]["street_socr"].To<string>();
                searchSettings.Street = dataAddress.Rows[0]["street_name"].To<string>();
                searchSettings.House = dataAddress.Rows[0]["house"].To<string>();
                searchSettings.Apartment = dataAddress.Rows[0]["apartment"].To<string>();
            }            
        }
        private async Task<RoiDataResult> dataLoadAsync(DataSource dataSource, RoiDataLoaderBase loader, RosreestrOnlineInfoIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // Cloning keeps address fields written for one loader out of identifier.SearchSettings
            // and out of the next loader's copy; the cast needs Clone to return a
            // RoiSearchSettings.
            RoiSearchSettings searchSettings = (RoiSearchSettings)identifier.SearchSettings.Clone();

            await configureSearchAsync(dataSource, loader, searchSettings, identifier, cancellationToken);
            // Load runs synchronously once the async address step is done.
            return loader.Load(dataSource, null, searchSettings);
        }
        
        public async Task<RoiDataResult> DataLoadAsync(DataSource dataSource, RosreestrOnlineInfoIdentifier identifier, CancellationToken cancellationToken = default)
        {
            //Загрузка провайдеров
            var loaders = await RoiDataLoaderProvider.GetDataLoadersAsync(dataSource,
               (captchaData, infoText, progressText) =>
               {
                   // The message detail gives the captcha size in bytes and the info and progress
                   // texts.
                   throw new Allabex.Core.Exceptions.SoftException("Запрос данных заблокирован тестом Тьюринга.", $"{captchaData.Length} байт {infoText}/{progressText}");
               },
               (errorMessage) =>
               {
                   throw new Allabex.Core.Exceptions.SoftException("Разрыв соединения с Росреестр Онлайн.", errorMessage);
               }
               );

            // This cancelled result is returned as is when the provider yields no loaders.
            RoiDataResult dataResult = new RoiDataResult { Cancel = true, Message = "Нет загрузчиков данных"};
            // Loaders run one after another, and each one parses the address again. The first
            // loader that succeeds gives the result; a failed one hands over to the next.
            foreach (RoiDataLoaderBase loader in loaders)
            {
                dataResult = await dataLoadAsync(dataSource, loader, identifier, cancellationToken);
                // Success means Cancel is false and Message is null or empty; when every loader
                // fails, the last loader's result is returned.
                if (!dataResult.Cancel && string.IsNullOrEmpty(dataResult.Message))
                {
                    break;
                }
            }
           
            return dataResult;
        }
    }
}
