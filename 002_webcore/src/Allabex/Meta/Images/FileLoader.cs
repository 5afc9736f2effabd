/*
 * Downloads files from a data source's file storage service through UploadService. Loaders live in
 * a process-wide registry keyed by the source's server, database and user. ImagesLoaderInitializer
 * fills it through Register, and callers later fetch a loader with Get and call Download, which
 * builds connection parameters from the stored settings on each call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.WCF.UploadService.Client;
using Allabex.WCF.UploadService.Common;

namespace Allabex.Meta.Images
{
    /// <summary>
    /// Загрузчик файлов хранилища источника данных (задаёт <see cref="ImagesLoaderInitializer"/>).
    /// </summary>
    public class FileLoader
    {
        /// <summary>
        /// Lookup ignores case, so sources that differ only in letter case share one loader.
        /// Register overwrites any existing entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileLoader> m_loaders = new ConcurrentDictionary<string, FileLoader>(StringComparer.OrdinalIgnoreCase);

        private readonly ImagesSettings m_settings;

        public FileLoader(ImagesSettings settings)
        {
            m_settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Загрузчик источника или null, если он не задан.
        /// </summary>
        public static FileLoader Get(DataSource dataSource)
        {
            // Returns null instead of throwing when the source or its connection is null, or when
            // nothing was registered for it.
            return dataSource?.Connection == null ? null : m_loaders.TryGetValue(Key(dataSource), out var loader) ? loader : null;
        }

        internal static void Register(DataSource dataSource, FileLoader loader)
        {
            m_loaders[Key(dataSource)] = loader;
        }

        /// <summary>
        /// Скачивает файл хранилища в папку <paramref name="localDirectory"/> под именем <paramref name="fileName"/>
        /// (null — имя в хранилище).
        /// </summary>
        /// <returns>Путь скачанного файла.</returns>
        /// <exception cref="SoftException">Файл не скачан.</exception>
        public string Download(string relFilePath, string fileName, string localDirectory)
        {
            Directory.CreateDirectory(localDirectory);
            // Only the last path segment is kept, so relFilePath docs/a.pdf with no fileName is
            // saved as a.pdf in localDirectory. CreateDirectory does nothing if the folder already
            // exists.
            var localPath = Path.Combine(localDirectory, Path.GetFileName(string.IsNullOrEmpty(fileName) ? relFilePath : fileName));
            var connectionParams = ServiceUtils.GetServiceConnectionParams(m_settings.StorageAddress);
            // The service login is applied only when a password is set.
            if (!string.IsNullOrEmpty(m_settings.WsAuthPassw))
            {
                connectionParams.Address.UserName = m_settings.WsAuthLogin;
                connectionParams.Address.Password = m_settings.WsAuthPassw;
            }

            using (var service = new UploadService(connectionParams, 65536) { Credentials = new CredentialInfo { UserName = m_settings.UserPrefix } })
            {
                // Blocks on the asynchronous download. A false result becomes a SoftException
                // naming the remote path.
                if (!service.DownloadFileAsync(relFilePath, localPath, true, true).GetAwaiter().GetResult())
                {
                    throw new SoftException($"#msg#Не удалось скачать файл [{relFilePath}]");
                }
            }

            return localPath;
        }

        private static string Key(DataSource dataSource)
        {
            var connection = dataSource.Connection;
            return $"{connection.Server}|{connection.DataBase}|{connection.UserName}";
        }
    }
}
