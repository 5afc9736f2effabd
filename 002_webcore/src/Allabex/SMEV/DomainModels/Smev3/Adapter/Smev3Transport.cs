using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allabex.SMEV.DomainModels.Smev3.Adapter
{
    /// <summary>
    /// Обмен с сервером СМЭВ 3 по его адресу: отправка запросов и ответов, получение ответа на запрос.
    /// </summary>
    public class Smev3Transport
    {
        private readonly HttpClient m_client;

        /// <summary>
        /// Обмен с сервером по адресу <paramref name="address"/>; без адреса каждый вызов отказывает.
        /// </summary>
        public Smev3Transport(string address)
        {
            Address = string.IsNullOrWhiteSpace(address) ? null : address.TrimEnd('/') + "/";
            m_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Адрес сервера СМЭВ 3, с "/" в конце.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Отправляет запрос <paramref name="content"/> (XML) с идентификатором сообщения.
        /// </summary>
        /// <returns>null, если сервер принял сообщение, иначе причина отказа.</returns>
        public Task<string> SendRequestAsync(Guid messageId, string content, CancellationToken cancellationToken = default)
        {
            return PostAsync("requests", new { messageId, content }, cancellationToken);
        }

        /// <summary>
        /// Отправляет ответ <paramref name="content"/> (XML) на полученный запрос <paramref name="replyTo"/>.
        /// </summary>
        /// <returns>null, если сервер принял сообщение, иначе причина отказа.</returns>
        public Task<string> SendResponseAsync(Guid messageId, Guid replyTo, string content, CancellationToken cancellationToken = default)
        {
            return PostAsync("responses", new { messageId, replyTo, content }, cancellationToken);
        }

        /// <summary>
        /// Ответ на отправленный запрос: состояние и содержимое (XML, null, пока ответа нет).
        /// </summary>
        public async Task<(string Status, string Content)> GetResponseAsync(Guid messageId, CancellationToken cancellationToken = default)
        {
            using (var response = await m_client.GetAsync(GetUri($"requests/{messageId}/response"), cancellationToken))
            {
                var body = ReadBody(await response.Content.ReadAsStringAsync(cancellationToken));
                if (!response.IsSuccessStatusCode)
                {
                    throw new SoftException($"СМЭВ 3 не выдал ответ на запрос {messageId}: {(string)body["message"] ?? response.ReasonPhrase}");
                }

                return ((string)body["status"], (string)body["content"]);
            }
        }

        private async Task<string> PostAsync(string path, object message, CancellationToken cancellationToken)
        {
            var content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
            using (var response = await m_client.PostAsync(GetUri(path), content, cancellationToken))
            {
                if (response.IsSuccessStatusCode)
                {
                    return null;
                }

                var body = ReadBody(await response.Content.ReadAsStringAsync(cancellationToken));
                return (string)body["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            }
        }

        private Uri GetUri(string path)
        {
            if (Address == null)
            {
                throw new SoftException("Не задан адрес сервера СМЭВ 3 (настройка Smev3:Address).");
            }

            return new Uri(new Uri(Address), path);
        }

        private static JObject ReadBody(string text)
        {
            try
            {
                return JObject.Parse(text);
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }
    }
}
