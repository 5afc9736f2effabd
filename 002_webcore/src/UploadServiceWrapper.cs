/*
 * Wraps a remote upload service client for the web layer: uploading files, streams and file parts,
 * downloading files to a local folder or as a stream, reading file sizes and hashes, and checking
 * data signatures. Most operations first build an UploadService through GetServiceAsync and
 * dispose it in a finally block. GetServiceAsync takes per-session ImagesSettings, which are
 * cached in session storage under a database_id key or else loaded through the images list
 * adapter, and turns them into connection parameters and credentials. Calls without a session fall
 * back to a connection built from system configuration. ClearCacheAsync drops the cached settings
 * so the next call reloads them.
 */
using Allabex.Core;
using Allabex.Core.Chips.CacheManager;
using Allabex.Core.Collections;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.Images;
using Allabex.WCF.Common;
using Allabex.WCF.UploadService.Client;
using Allabex.WCF.UploadService.Common;
using Allabex.Webservice.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using web_core.Cache;
using web_core.Extensions;
using web_core.Models;

namespace web_core
{
    public class UploadServiceWrapper
    {
        /// <summary>
        /// The 64 KiB value passed as the second constructor argument of every UploadService
        /// created here, including the one in CheckDataSignAsync.
        /// </summary>
        const int initBufferSize = 65536;

        /// <summary>
        /// Source of ImagesSettings when the session storage has none cached for the current user.
        /// </summary>
        private readonly ImagesListAdapter m_imagesListAdapter;
        /// <summary>
        /// Per-client cache for ImagesSettings, keyed by the session's ClientId plus a database_id
        /// string.
        /// </summary>
        private readonly ISessionStorage m_sessionStorage;
        /// <summary>
        /// Never assigned; settings are kept in the session storage instead.
        /// </summary>
        private static ImagesSettings m_settings;

        public UploadServiceWrapper(ImagesListAdapter imagesListAdapter, ISessionStorage sessionStorage)
        {
            m_imagesListAdapter = imagesListAdapter;
            m_sessionStorage = sessionStorage;
        }

        /// <summary>
        /// Builds a connection from the system configuration account, for use when no user session
        /// is available; the settings lookups below always use it.
        /// </summary>
        static ConnectionSettings GetOfflineConnection()
        {
            return new ConnectionSettings
            {
                UserName = SystemSettings.Config.AuthorizationAccountLogin,
                Password = SystemSettings.Config.AuthorizationAccountPassword,
                DataSourceType = SystemSettings.Config.DataSourceType,
                DataBase = SystemSettings.Config.DataBase,
                Server = SystemSettings.Config.Server,
            };
        }

        /// <summary>
        /// Reads the NASTR_SERVICE_EDS setting's CHAR_VALUE through the configured account, and
        /// CheckDataSignAsync uses it as the signature-check service address.
        /// </summary>
        static async Task<string> GetCertPerformServiceUrlAsync(SettingsAdapter adapter)
        {
            CommandArguments args = new CommandArguments(GetOfflineConnection())
            {
                Arguments = new object[] { null, true }
            };
            return await UsersSettings.GetObjPropValueAsync(adapter, args, "NASTR_SERVICE_EDS", "CHAR_VALUE"); 
        }

        static async Task<bool> CheckRevocationListAsync(SettingsAdapter adapter)
        {
            CommandArguments args = new CommandArguments(GetOfflineConnection())
            {
                Arguments = new object[] { null, true }
            };
            // Reads the CASE_VALUE of the NASTR_EDS_CHK_REVOCATION_LIST setting; an empty or
            // missing value counts as off.
            string value = await UsersSettings.GetObjPropValueAsync(adapter, args, "NASTR_EDS_CHK_REVOCATION_LIST", "CASE_VALUE");
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            CaseList list = CaseList.GetValuesList(value, out _);
            // Returns true only when the parsed case list has index 1; any other index counts as
            // off.
            return list.Index == 1;
        }

        public async Task<ImagesSettings> GetUploadSettingsAsync(UserSession userSession, CancellationToken cancellationToken = default)
        {
            return await GetCachedSettingsAsync(userSession, cancellationToken);
        }

        public async Task<Tuple<ImagesSettings, ConnectionParams>> GetSettingsAsync(UserSession userSession, CancellationToken cancellationToken = default)
        {
            // Параметры подключения к сервису загрузки файлов
            var settings = await GetCachedSettingsAsync(userSession, cancellationToken);
            // Falls back to the session user name when no login is configured, and writes it back
            // onto the returned settings object; a null session leaves the login null.
            settings.WsAuthLogin = !string.IsNullOrEmpty(settings.WsAuthLogin) ? settings.WsAuthLogin : userSession?.Name;
            var connParams = ServiceUtils.GetServiceConnectionParams(settings.StorageAddress);
            // Login and password go into the connection address only when a password is
            // configured; with no password the address stays as ServiceUtils derived it from
            // StorageAddress.
            if (!string.IsNullOrEmpty(settings.WsAuthPassw))
            {
                connParams.Address.UserName = settings.WsAuthLogin;
                connParams.Address.Password = settings.WsAuthPassw;
            }

            return new Tuple<ImagesSettings, ConnectionParams>(settings, connParams);
        }

        /// <summary>
        /// Creates a fresh service per call; callers own the returned instance and must dispose it.
        /// </summary>
        private async Task<UploadService> GetServiceAsync(UserSession userSession, CancellationToken cancellationToken = default)
        {
            var (settings, connectionParams) = await GetSettingsAsync(userSession, cancellationToken);

            // Registers the storage address with its host and revocation-list check flags before
            // the service is created, so the checks are set up before the connection is used.
            ServerCertificateValidationHelper.AddTrustServerCertificates(settings.StorageAddress, settings.CheckRemoteCertificateHost, settings.CheckRemoteCertificateRevocationList);

            return new UploadService(connectionParams, initBufferSize) //Создание сервиса
            {
                Credentials = new CredentialInfo
                {
                    UserName = settings.UserPrefix
                }
            };
        }
      
        private async Task<ImagesSettings> GetCachedSettingsAsync(UserSession userSession, CancellationToken cancellationToken = default)
        {
            ImagesSettings settings = null;

            // For database "db1" and user id 7 the key is "db1_7"; with a null session the key is
            // "_", but it is then never read or written.
            string key = $"{userSession?.DataBase}_{userSession?.Id}";

            if (userSession != null)
            {
                settings = await m_sessionStorage.GetAsync<ImagesSettings>(userSession.ClientId, key);
            }

            if (settings == null)
            {
                // Uses the session's own command arguments when there is one, otherwise the
                // offline connection from system configuration.
                CommandArguments args = userSession?.CreateCommandArguments() ?? new CommandArguments(GetOfflineConnection());
                args.Arguments = new object[] { null, true };
                settings = await m_imagesListAdapter.GetSettingsAsync(args, cancellationToken);
                // Only session-bound settings are cached; offline lookups reload from the adapter
                // on every call.
                if (userSession != null)
                    await m_sessionStorage.PutAsync(userSession.ClientId, key, settings);
            }

            return settings;
        }

        public async Task ClearCacheAsync(UserSession userSession)
        {
            // Builds the same database_id key as GetCachedSettingsAsync, so both must change
            // together; unlike there, a null session throws here.
            string key = $"{userSession.DataBase}_{userSession.Id}";
            // Removing the key that GetCachedSettingsAsync reads makes the next call reload the
            // settings (the storage ignores a null put).
            await m_sessionStorage.RemoveAsync(userSession.ClientId, key);
        }

        /// <summary>
        /// Метод загрузки файла
        /// </summary>
        /// <param name="user"></param>
        /// <param name="fileInfo"></param>
        /// <param name="filePart"></param>
        /// <param name="cancellationToken"></param>
        public async Task<FileLink> UploadFilePartAsync(UserSession user, TransferFileInfo fileInfo, FilePartContent filePart, CancellationToken cancellationToken = default)
        {
            // A new service is created for every part, so no connection state is shared between
            // parts of one file.
            var service = await GetServiceAsync(user, cancellationToken);
            try {
                // A part starting at byte 0 is the first part of a transfer, so
                // DeleteServerTempFiles is called for that file before the first part's content is
                // sent.
                if (filePart.BeginByte == 0)
                {
                    service.DeleteServerTempFiles(fileInfo);
                }

                return await service.UploadFileContentAsync(fileInfo, filePart, true, false, cancellationToken);
            } finally {
                service?.Dispose();
            }
        }

        public async Task<string> UploadFileAsync(UserSession user, string filePath, CancellationToken cancellationToken = default)
        {
            if (Utils.IsStringEmpty(filePath)) throw new Exception("Не определен файл-источник для отправки его на сервис");
            
            var service = await GetServiceAsync(user, cancellationToken);
            string relFileName;
            try {
                relFileName = filePath;
                // A path with '%' is renamed on disk before upload: "C:\tmp\a'b%c.txt" becomes
                // "C:\tmp\ab_prc_c.txt", and that new path is what gets uploaded. The replacement
                // covers the whole path, directory names included.
                if (filePath.Contains('%'))
                {
                    relFileName = filePath.Replace("'", "").Replace("%", "_prc_");
                    await UtilsFile.MoveFileAsync(filePath, relFileName);
                }
                // Returns the string the service returns for the upload; a path without '%' is
                // uploaded as given.
                return await service.UploadFileAsync(relFileName, true, false, false, cancellationToken);
            } finally {
                service?.Dispose();
            }
        }

        public async Task<string> UploadStreamAsync(UserSession userSession, TransferFileInfo fileInfo, Stream fileStream, CancellationToken cancellationToken = default)
        {
            var service = await GetServiceAsync(userSession, cancellationToken);
            try {
                return await service.UploadFileStreamAsync(fileInfo, fileStream, true, false, false, cancellationToken);
            }finally {
                service?.Dispose();
            }
        }

        public async Task<List<UploadFileInfo>> DownloadFilesAsync(UserSession user, string relFilePath, bool onlyInfo = false, CancellationToken cancellationToken = default)
        {
            return await DownloadFilesAsync(user, new[] { relFilePath }, onlyInfo, cancellationToken);
        }

        public async Task<List<UploadFileInfo>> DownloadFilesAsync(UserSession user, string[] relFilePaths, bool onlyInfo, CancellationToken cancellationToken = default)
        {
            return await DownloadFilesAsync(user, relFilePaths, onlyInfo, false, null, "", cancellationToken);
        }

        /// <summary>
        /// Handles each path in order and collects one UploadFileInfo per successful file. The
        /// first failure on any path ends the whole call with a SoftException, and results gathered
        /// so far are discarded.
        /// </summary>
        public async Task<List<UploadFileInfo>> DownloadFilesAsync(UserSession user, string[] relFilePaths, bool onlyInfo, bool getHash, string hashAlgOid, string relFolder = "", CancellationToken cancellationToken = default)
        {
            var urls = new List<UploadFileInfo>();

            // With no folder given, files go to the user's relative uploads folder from
            // PathProvider.
            if (string.IsNullOrEmpty(relFolder))
            {
                relFolder = PathProvider.UserRelPhysicalUploads(user);
            }

            // The public URL prefix is the user's server address followed by the relative folder;
            // each file's URL appends "/" and its cleaned name.
            var virtFolder = PathProvider.RealServerAddress(user) + relFolder;

            var service = await GetServiceAsync(user, cancellationToken);
            try {
                foreach (var relFilePath in relFilePaths)
                {
                    try
                    {
                        // Empty paths are skipped silently, in both info-only and download modes.
                        if (Utils.IsStringEmpty(relFilePath))
                        {
                            continue;
                        }

                        TransferFileInfo tfi = null;
                        try
                        {
                            // Any error from the info lookup is swallowed and treated like a
                            // missing file.
                            tfi = await service.GetFileInfoAsync(relFilePath);
                        }
                        catch { }

                        if (tfi == null)
                        {
                            // In download mode a missing file fails the whole call through the
                            // catch below; in info-only mode it is just left out of the result.
                            if (!onlyInfo) throw new Exception("Не найден файл");
                            continue;
                        }

                        // Удаление из названия файла его номера и плохих символов.
                        string fileName = Path.GetFileName(tfi.FileName);
                        // Keeps the part after the first '_' but never more than the last 100
                        // characters, then drops one more: "12_report.pdf" gives n=2 and becomes
                        // "report.pdf". A 150-character name, with or without '_', gets n=50 and
                        // keeps its last 99 characters. A name with no '_' under 100 characters,
                        // or ending in '_', stays unchanged.
                        int n = fileName.IndexOf('_');
                        if (fileName.Length - n > 100) n = fileName.Length - 100;
                        fileName = (n >= 0 && n < fileName.Length - 1) ? fileName.Substring(n + 1) : fileName;
                        tfi.FileName = fileName;

                        // Removes apostrophes and replaces '%' with "_prc_", as UploadFileAsync
                        // does for paths.
                        var relFileNameWithExtention = tfi.FileName.Replace("'", "").Replace("%", "_prc_");

                        // Removes every dot except the last one, so "my.file.v2.pdf" becomes
                        // "myfilev2.pdf"; a name with no dot keeps its form.
                        var idx = relFileNameWithExtention.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                        if(idx > -1)
                            relFileNameWithExtention = 
                                relFileNameWithExtention.Substring(0, idx)
                                                        .Replace(".", "") + "." + relFileNameWithExtention.Substring(idx + 1);

                        string downloadedFileName = null;
                        if (!onlyInfo)
                        {
                            var phisFolder = PathProvider.MapPhysical(relFolder);
                            downloadedFileName = Path.Combine(phisFolder, relFileNameWithExtention);
                            
                            // In hash mode the local file gets the hash text returned by the
                            // service instead of the file content, under the same cleaned name.
                            if (getHash)
                            {
                                await File.WriteAllTextAsync(downloadedFileName, await service.GetFileHashAsync(relFilePath, hashAlgOid), cancellationToken);
                            }
                            else
                            {
                                bool successDL = await service.DownloadFileAsync(relFilePath, downloadedFileName, true, false, cancellationToken);
                                // A false return from the download is turned into an exception,
                                // which the catch below wraps with the service address and path.
                                if (!successDL) throw new Exception("[service.DownloadFile()]");
                            }
                        }

                        // In info-only mode FilePath stays null and nothing is written to disk.
                        var ufi = new UploadFileInfo
                        {
                            FileInfo = tfi,
                            Url = virtFolder + "/" + relFileNameWithExtention,
                            FilePath = downloadedFileName,
                            RelFilePath = relFilePath
                        };

                        urls.Add(ufi);
                        tfi = null;
                        downloadedFileName = null;
                    }
                    catch (Exception ex)
                    {
                        // Every per-file error, including the "file not found" one thrown above,
                        // surfaces as a SoftException whose message starts with "#msg#" and
                        // carries the service address and the original path.
                        throw new SoftException($"#msg#Не удалось скачать с сервиса [{service.ConnectionParams.Address}] файл [{relFilePath}]. {ex.Message}"); 
                    }
                }

                return urls;
            } finally {
                service?.Dispose();
            }
        }

        public async Task UpdateSizeAsync(UserSession user, DocumentEditOutcome outcome, CancellationToken cancellationToken = default)
        {
            // Returns without touching the service when there is no outcome, no data, no tables,
            // or an empty first table; only the first table is processed.
            if (outcome?.Data == null || outcome.Data.Tables.Count == 0 || outcome.Data.Tables[0].Rows.Count == 0) return;
            DataRowCollection rows = outcome.Data.Tables[0].Rows;
            var service = await GetServiceAsync(user, cancellationToken);
            try {
                try
                {
                    foreach (DataRow dataRow in rows)
                    {
                        // Each row's "path" column names the remote file, and the row's "size"
                        // column is overwritten in place.
                        var relFilePath = dataRow["path"].ToString();

                        TransferFileInfo tfi = null;
                        try
                        {
                            tfi = await service.GetFileInfoAsync(relFilePath);
                            // A lookup that throws, or returns null (so that reading Size throws),
                            // sets the size to 0.
                            dataRow["size"] = tfi.Size;
                        }
                        catch
                        {
                            dataRow["size"] = 0;
                        }

                        if (tfi == null)
                        {
                            dataRow["size"] = 0;
                        }

                        tfi = null;
                    }
                }
                catch { }
            } finally {
                service?.Dispose();
            }
        }

        /// <summary>
        /// Runs synchronously and returns the string from FileLoader.Download. The loader for the
        /// user's data source is set up through the given initializer right before it is looked up.
        /// </summary>
        public static string DownloadFileAsync(UserSession user, ImagesLoaderInitializer imagesLoaderInitializer, string relFilePath, string localDirectory)
        {
            imagesLoaderInitializer.Initialize(null, user.DataSource);
            FileLoader fileLoader = FileLoader.Get(user.DataSource);
            if (fileLoader == null)
            {
                throw new Exception("Не инициализирован загрузчик файлов");
            }
            return fileLoader.Download(relFilePath, null, localDirectory);
        }

        /// <summary>
        /// Загружает файл с сервиса загрузки
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="relFilePath">Путь для скачивания</param>
        /// <param name="supressError">Ошибки пользователю не выводятся</param>
        /// <returns>BinaryData</returns>
        public async Task<Tuple<Stream, TransferFileInfo>> DownloadFileAsync(UserSession user, string relFilePath, bool supressError = false, CancellationToken cancellationToken = default)
        {
            TransferFileInfo tfi = null;
            
            // An empty path returns null instead of a tuple, so callers must check for both null
            // forms.
            if (Utils.IsStringEmpty(relFilePath)) return null;
            
            var service = await GetServiceAsync(user, cancellationToken);
            try {
                try
                {
                    // A path of the form "prefix*remote" downloads only the part after '*'; with
                    // no '*' or with two or more, the whole string is used.
                    var filepath = relFilePath.Split('*');
                    var downloadFilePath = filepath.Length == 2 ? filepath[1] : relFilePath;

                    try
                    {
                        tfi = await service.GetFileInfoAsync(downloadFilePath);
                    }
                    catch { }

                    if (tfi == null)
                    {
                        throw new Exception("Не найден файл");
                    }

                    Stream stream = service.DownloadFileStream(downloadFilePath);
                    if (stream == null) throw new Exception("[service.DownloadFile()]");
                    return new Tuple<Stream, TransferFileInfo>(stream, tfi);
                }
                catch (Exception ex)
                {
                    // With supressError the caller gets a tuple with a null stream, and FileInfo
                    // is set only if the lookup succeeded; otherwise a SoftException with the
                    // original path is thrown.
                    if (!supressError) throw new SoftException("#msg#Не удалось скачать с сервиса файл [" + relFilePath + "].\n----\n" + ex.Message);
                    return new Tuple<Stream, TransferFileInfo>(null, tfi);
                }
            } finally {
                service?.Dispose();
            }
        }

        public async Task<Tuple<string, TransferFileInfo>> GetFileHashAsync(UserSession user,
            string relFilePath, string hashAlgOid, CancellationToken cancellationToken = default)
        {
            TransferFileInfo tfi = null;
            // An empty path fails before any service is created.
            if (Utils.IsStringEmpty(relFilePath)) throw new FileNotFoundException("Empty Filename");

            var service = await GetServiceAsync(user, cancellationToken);
            try {
                bool rethrow = false;
                try
                {
                    try
                    {
                        tfi = await service.GetFileInfoAsync(relFilePath);
                    }
                    catch { }

                    if (tfi == null)
                    {
                        throw new Exception("Не найден файл");
                    }

                    // An empty or zero-size file raises ArgumentNullException, and the rethrow
                    // flag makes the catch pass it on unwrapped instead of turning it into a
                    // SoftException.
                    if (tfi.Size < 1)
                    {
                        rethrow = true;
                        throw new ArgumentNullException("data");
                    }

                    string hash = await service.GetFileHashAsync(relFilePath, hashAlgOid);
                    
                    if (hash == null) throw new Exception("[service.GetFileHash(" + relFilePath + "," + hashAlgOid + ")]");
                    return new Tuple<string, TransferFileInfo>(hash, tfi);
                }
                catch (Exception ex)
                {
                    if (rethrow) throw;
                    // All other failures, including a missing file or a null hash, are wrapped
                    // with the service address, path and algorithm.
                    throw new SoftException($"#msg#Не удалось получить с сервиса [{service.ConnectionParams.Address}] хэш файла [{relFilePath}] по алгоритму [{hashAlgOid}]. {ex.Message}");
                }
            } finally {
                service?.Dispose();
            }
        }


        [Obsolete]
        public void DeleteFile(UserSession user, string relFilePath)
        {
        }

        /// <summary>
        /// Sends signature-check parameters to the service at the address from NASTR_SERVICE_EDS,
        /// not to the storage address used by the other operations, and returns the service's
        /// result dictionary.
        /// </summary>
        public static async Task<Dictionary<string, string>> CheckDataSignAsync(SettingsAdapter settingsAdapter, Dictionary<string, string> checkParams)
        {
            var checkSignUrl = await GetCertPerformServiceUrlAsync(settingsAdapter); 
            // A missing address stops the call before any service is created.
            if(string.IsNullOrEmpty(checkSignUrl)) throw new SoftException("Не задана настройка адреса сервиса проверки ЭП. Сообщите администратору системы.");

            var isOnRevocation = await CheckRevocationListAsync(settingsAdapter);
            // Adds "CheckRevocation" = "false" to the caller's own dictionary when the revocation
            // setting is off; Dictionary.Add throws if the caller already supplied that key.
            if (!isOnRevocation) checkParams.Add("CheckRevocation", "false");

            var service = new UploadService(ServiceUtils.GetServiceConnectionParams(checkSignUrl), initBufferSize);
            try {
                return await service.CheckDataSignAsync(checkParams);
            } finally {
                service?.Dispose();
            }
        }
    }

    /// <summary>
    /// One downloaded or looked-up file: its service info, public URL, local path (null in
    /// info-only mode) and the path it was requested by.
    /// </summary>
    public class UploadFileInfo
    {
        public string Url;
        public TransferFileInfo FileInfo;
        public string FilePath;
        public string RelFilePath;
        public string link;
    }

    /// <summary>
    /// A date period formatted for display: dates as dd.MM.yyyy and the daily-change flag as "1" or
    /// "0".
    /// </summary>
    public class UserSqlDatesPeriodData
    {
        public string Begin;
        public string End;
        public string Current;
        public SelectListPeriod SelectedPeriod;
        public string ChangeDateEveryDay;

        /// <summary>
        /// Waits for the dates to load before reading them, since the fields are taken from the
        /// loaded values.
        /// </summary>
        public static async Task<UserSqlDatesPeriodData> CreateByUserSqlDatesAsync(UserSqlDates dates, CancellationToken cancellationToken = default)
        {
            await dates.LoadDates(false, cancellationToken);
            return new UserSqlDatesPeriodData()
            {
                Begin = dates.BeginDate.ToString("dd.MM.yyyy"),
                End = dates.EndDate.ToString("dd.MM.yyyy"),
                Current = dates.CurrentDate.ToString("dd.MM.yyyy"),
                SelectedPeriod = dates.SelectedPeriod,
                ChangeDateEveryDay = dates.IsChangeDate ? "1" : "0"
            };
        }
    }
}
