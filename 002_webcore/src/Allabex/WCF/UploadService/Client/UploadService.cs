using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.WCF.Common;
using Allabex.WCF.UploadService.Common;
using Allabex.Webservice.Client;
using Newtonsoft.Json;

namespace Allabex.WCF.UploadService.Client
{
    /// <summary>
    /// Клиент службы хранения файлов (HTTP): файлы передаются частями размером с буфер, хранилище
    /// возвращает относительный путь файла, по которому его можно получить, узнать размер и хэш.
    /// Пути службы относительно её адреса: upload, temp, info, file, hash, checksign.
    /// </summary>
    public class UploadService : IDisposable
    {
        private readonly HttpClient m_client;
        private readonly Uri m_baseUri;
        private readonly int m_bufferSize;

        public UploadService(ConnectionParams connectionParams, int bufferSize)
        {
            ConnectionParams = connectionParams ?? throw new ArgumentNullException(nameof(connectionParams));
            m_bufferSize = bufferSize > 0 ? bufferSize : throw new ArgumentOutOfRangeException(nameof(bufferSize));
            var address = connectionParams.Address;
            m_baseUri = address.Uri.AbsoluteUri.EndsWith("/") ? address.Uri : new Uri(address.Uri.AbsoluteUri + "/");
            m_client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = ServerCertificateValidationHelper.ServerCertificateValidationCallback });
            if (!string.IsNullOrEmpty(address.Password))
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{address.UserName}:{address.Password}"));
                m_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
        }

        public ConnectionParams ConnectionParams { get; }

        /// <summary>
        /// Пользователь хранилища: его имя задаёт папку файлов.
        /// </summary>
        public CredentialInfo Credentials { get; set; }

        /// <summary>
        /// Удаляет на сервере недокачанные части файла.
        /// </summary>
        public void DeleteServerTempFiles(TransferFileInfo fileInfo)
        {
            using (var response = m_client.Send(new HttpRequestMessage(HttpMethod.Delete, Url("temp", ("name", fileInfo.FileName)))))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Передаёт часть файла; после последней части в ответе — путь файла в хранилище.
        /// </summary>
        /// <param name="uniqueName">Хранилище добавляет к имени номер, чтобы файлы с одним именем не заменяли друг друга.</param>
        /// <param name="checkSize">После последней части сверить принятый размер с размером файла.</param>
        public async Task<FileLink> UploadFileContentAsync(TransferFileInfo fileInfo, FilePartContent filePart, bool uniqueName, bool checkSize,
            CancellationToken cancellationToken = default)
        {
            var content = new ByteArrayContent(filePart.Content ?? Array.Empty<byte>());
            var uri = Url("upload", ("name", fileInfo.FileName), ("offset", filePart.BeginByte.ToString()), ("total", fileInfo.Size.ToString()),
                ("unique", uniqueName ? "true" : "false"));
            using (var response = await m_client.PostAsync(uri, content, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var link = JsonConvert.DeserializeObject<FileLink>(await response.Content.ReadAsStringAsync(cancellationToken));
                if (checkSize && link.IsComplete && link.Received != fileInfo.Size)
                {
                    throw new IOException($"Хранилище приняло {link.Received} байт файла {fileInfo.FileName} из {fileInfo.Size}");
                }

                return link;
            }
        }

        /// <summary>
        /// Передаёт файл с диска; возвращает его путь в хранилище.
        /// </summary>
        /// <param name="deleteSource">Удалить файл с диска после передачи.</param>
        public async Task<string> UploadFileAsync(string filePath, bool uniqueName, bool checkSize, bool deleteSource, CancellationToken cancellationToken = default)
        {
            string relPath;
            await using (var stream = File.OpenRead(filePath))
            {
                var fileInfo = new TransferFileInfo { FileName = Path.GetFileName(filePath), Size = stream.Length };
                relPath = await UploadFileStreamAsync(fileInfo, stream, uniqueName, checkSize, false, cancellationToken);
            }

            if (deleteSource)
            {
                File.Delete(filePath);
            }

            return relPath;
        }

        /// <summary>
        /// Передаёт поток частями от текущей позиции; возвращает путь файла в хранилище.
        /// </summary>
        /// <param name="closeStream">Закрыть поток после передачи.</param>
        public async Task<string> UploadFileStreamAsync(TransferFileInfo fileInfo, Stream stream, bool uniqueName, bool checkSize, bool closeStream,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var buffer = new byte[m_bufferSize];
                long offset = 0;
                FileLink link;
                do
                {
                    var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken);
                    var part = new FilePartContent { BeginByte = offset, Content = buffer.AsSpan(0, read).ToArray() };
                    link = await UploadFileContentAsync(fileInfo, part, uniqueName, checkSize, cancellationToken);
                    offset += read;
                    if (read == 0 && !link.IsComplete)
                    {
                        throw new IOException($"Поток файла {fileInfo.FileName} короче его размера {fileInfo.Size}");
                    }
                }
                while (!link.IsComplete);

                return link.RelFilePath;
            }
            finally
            {
                if (closeStream)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Имя и размер файла хранилища; null, если его нет.
        /// </summary>
        public async Task<TransferFileInfo> GetFileInfoAsync(string relFilePath)
        {
            using (var response = await m_client.GetAsync(Url("info", ("path", relFilePath))))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<TransferFileInfo>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Хэш файла хранилища по алгоритму с указанным OID.
        /// </summary>
        public async Task<string> GetFileHashAsync(string relFilePath, string hashAlgOid)
        {
            using (var response = await m_client.GetAsync(Url("hash", ("path", relFilePath), ("alg", hashAlgOid))))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Скачивает файл хранилища на диск; false, если файла нет.
        /// </summary>
        /// <param name="overwrite">Заменить существующий файл; иначе он остаётся, а результат — false.</param>
        /// <param name="checkSize">Сверить размер скачанного файла с размером в хранилище.</param>
        public async Task<bool> DownloadFileAsync(string relFilePath, string localPath, bool overwrite, bool checkSize, CancellationToken cancellationToken = default)
        {
            if (File.Exists(localPath) && !overwrite)
            {
                return false;
            }

            using (var response = await m_client.GetAsync(Url("file", ("path", relFilePath)), HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }

                response.EnsureSuccessStatusCode();
                await using (var file = new FileStream(localPath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(file, cancellationToken);
                }
            }

            if (checkSize)
            {
                var info = await GetFileInfoAsync(relFilePath);
                return info != null && info.Size == new FileInfo(localPath).Length;
            }

            return true;
        }

        /// <summary>
        /// Содержимое файла хранилища в памяти (поток не зависит от клиента); null, если файла нет.
        /// </summary>
        public Stream DownloadFileStream(string relFilePath)
        {
            using (var response = m_client.Send(new HttpRequestMessage(HttpMethod.Get, Url("file", ("path", relFilePath)))))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                response.EnsureSuccessStatusCode();
                var memory = new MemoryStream();
                response.Content.ReadAsStream().CopyTo(memory);
                memory.Position = 0;
                return memory;
            }
        }

        /// <summary>
        /// Проверка электронной подписи службой: параметры проверки уходят формой, ответ — словарь.
        /// </summary>
        public async Task<Dictionary<string, string>> CheckDataSignAsync(Dictionary<string, string> checkParams)
        {
            using (var response = await m_client.PostAsync(Url("checksign"), new FormUrlEncodedContent(checkParams)))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
            }
        }

        public void Dispose()
        {
            m_client.Dispose();
        }

        private Uri Url(string path, params (string Name, string Value)[] query)
        {
            var builder = new StringBuilder(path);
            var separator = '?';
            if (!string.IsNullOrEmpty(Credentials?.UserName))
            {
                builder.Append(separator).Append("user=").Append(Uri.EscapeDataString(Credentials.UserName));
                separator = '&';
            }

            foreach (var (name, value) in query)
            {
                builder.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
                separator = '&';
            }

            return new Uri(m_baseUri, builder.ToString());
        }
    }
}
