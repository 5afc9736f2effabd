/*
 * Queries a property-records web service for objects, either one request per cadastral number or
 * one request built from address parts, and upserts each returned object into dbo.roi_object.
 * LoadSettings has to run before Load, because it fills in the base address and the timeout that
 * Query and the HTTP client use. Load checks the input, builds every query URI first, then runs
 * them one at a time through Get and stops at the first refusal. It writes to the database only
 * after every request succeeds. Get hands a captcha reply or a lost connection to the
 * constructor's handlers and also returns its message, so Load cancels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.SMU.DomainObjects.ROI.DataLoader;
using Newtonsoft.Json.Linq;

namespace Allabex.SMU.DomainModels.ROI.DataLoader
{
    /// <summary>
    /// Загрузчик сайта Росреестр Онлайн: объекты по кадастровым номерам или по разобранному адресу, записываемые в
    /// dbo.roi_object. Адрес сайта и время ожидания — настройки ROI (SERVICE_ADDRESS, TIMEOUT в секундах).
    /// </summary>
    public class RoiOnlineDataLoader : RoiDataLoaderBase
    {
        /// <summary>
        /// Объект настроек загрузчика.
        /// </summary>
        public const string SETTINGS_OBJECT = "ROI";

        /// <summary>
        /// Настройка адреса сайта.
        /// </summary>
        public const string SERVICE_ADDRESS = "SERVICE_ADDRESS";

        /// <summary>
        /// The four colon-separated groups are 2 digits, 2 digits, 6 or 7 digits, then 1 or more
        /// digits; "77:01:0001001:12" matches, "77:1:0001001:12" does not.
        /// </summary>
        private static readonly Regex m_cadastralNumber = new Regex(@"^\d{2}:\d{2}:\d{6,7}:\d{1,}$", RegexOptions.Compiled);

        private string m_address;
        /// <summary>
        /// This default stays in force when TIMEOUT is missing, is not a number, or is zero or
        /// less.
        /// </summary>
        private TimeSpan m_timeout = TimeSpan.FromSeconds(30);

        public RoiOnlineDataLoader(Action<byte[], string, string> onCaptcha, Action<string> onConnectionError)
            : base(onCaptcha, onConnectionError)
        {
        }

        public override void LoadSettings(DataSource dataSource, string objCode)
        {
            var settings = new SettingsAdapter();
            var args = new CommandArguments(dataSource);
            // Surrounding spaces and trailing slashes are removed and a single "/" is appended, so
            // "host/api//" becomes "host/api/"; a missing setting leaves just "/".
            m_address = settings.GetValueAsync(args, objCode ?? SETTINGS_OBJECT, SERVICE_ADDRESS).GetAwaiter().GetResult()?.Trim().TrimEnd('/') + "/";
            var timeout = settings.GetValueAsync(args, objCode ?? SETTINGS_OBJECT, "TIMEOUT").GetAwaiter().GetResult();
            if (int.TryParse(timeout, out var seconds) && seconds > 0)
            {
                m_timeout = TimeSpan.FromSeconds(seconds);
            }
        }

        public override RoiDataResult Load(DataSource dataSource, PushBackgroundHandler handler, RoiSearchSettings searchSettings)
        {
            var queries = new List<string>();
            if (searchSettings.SearchType == RoiSearchType.ByAddress)
            {
                // Because && binds tighter than ||, the search is cancelled when the subject code
                // is empty, or when the street and the settlement are both empty.
                if (string.IsNullOrEmpty(searchSettings.SubjectOkato) || string.IsNullOrEmpty(searchSettings.Street) && string.IsNullOrEmpty(searchSettings.NPunktOkato))
                {
                    return new RoiDataResult { Cancel = true, Message = "Адрес не разобран: не найдены субъект РФ и населённый пункт или улица." };
                }

                // Query drops the empty parts, so a request without house or apartment leaves
                // those parameters out.
                queries.Add(Query(("regionOkato", searchSettings.SubjectOkato), ("npunktOkato", searchSettings.NPunktOkato), ("street", searchSettings.Street),
                    ("house", searchSettings.House), ("apartment", searchSettings.Apartment)));
            }
            else
            {
                // Blank entries are dropped and duplicates are removed after trimming, so "
                // 77:01:0001001:1" and "77:01:0001001:1" produce one request.
                var numbers = (searchSettings.Numbers ?? new List<string>()).Where(number => !string.IsNullOrWhiteSpace(number)).Select(number => number.Trim()).Distinct().ToList();
                if (numbers.Count == 0)
                {
                    return new RoiDataResult { Cancel = true, Message = "Не заданы кадастровые номера." };
                }

                // A single malformed number cancels the whole load before any request is sent.
                var wrong = numbers.FirstOrDefault(number => !m_cadastralNumber.IsMatch(number));
                if (wrong != null)
                {
                    return new RoiDataResult { Cancel = true, Message = $"Неверный кадастровый номер «{wrong}»: ожидается вид АА:ББ:ВВВВВВВ:КК." };
                }

                queries.AddRange(numbers.Select(number => Query(("cadNum", number))));
            }

            var found = new List<JObject>();
            using (var client = new HttpClient { Timeout = m_timeout })
            {
                for (var i = 0; i < queries.Count; i++)
                {
                    var progress = $"Запрос {i + 1} из {queries.Count}";
                    // Integer division: with 3 queries this reports 0, 33 and 66; 100 is reported
                    // only after the rows are written.
                    handler?.ReportProgress(100 * i / queries.Count, progress);
                    var answer = Get(client, queries[i], progress);
                    if (answer.Message != null)
                    {
                        // Objects from earlier successful requests are discarded, so nothing is
                        // written.
                        return new RoiDataResult { Cancel = true, Message = answer.Message };
                    }

                    found.AddRange(answer.Objects);
                }
            }

            // An empty result is not a cancellation; it only carries a message.
            if (found.Count == 0)
            {
                return new RoiDataResult { Message = "Объекты не найдены." };
            }

            foreach (var item in found)
            {
                // This is an upsert keyed on cad_num: an object that appears in two answers keeps
                // the values of the later one, and a missing JSON field stores NULL.
                DataProvider.ExecuteNonQueryAsync(new CommandArguments(dataSource)
                    {
                        Arguments = new object[] { (string)item["cadNum"], (string)item["objType"], (string)item["address"], (decimal?)item["area"], (decimal?)item["cadCost"], (string)item["status"] }
                    }, CommandType.Text,
                    "INSERT INTO dbo.roi_object (cad_num, obj_type, address, area, cad_cost, status) VALUES ($1, $2, $3, $4, $5, $6) " +
                    "ON CONFLICT (cad_num) DO UPDATE SET obj_type = EXCLUDED.obj_type, address = EXCLUDED.address, area = EXCLUDED.area, " +
                    "cad_cost = EXCLUDED.cad_cost, status = EXCLUDED.status, loaded = now()").GetAwaiter().GetResult();
            }

            handler?.ReportProgress(100, $"Загружено объектов: {found.Count}");
            return new RoiDataResult { Count = found.Count };
        }

        private string Query(params (string Name, string Value)[] parameters)
        {
            // Parameters with blank values are skipped and values are escaped, e.g. ("cadNum",
            // "77:01:0001001:1") gives the address + "objects?cadNum=77%3A01%3A0001001%3A1".
            return m_address + "objects?" + string.Join("&", parameters.Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
                .Select(parameter => parameter.Name + "=" + Uri.EscapeDataString(parameter.Value)));
        }

        /// <summary>
        /// Ответ сайта: найденные объекты или причина отказа. Тест Тьюринга и потеря связи передаются обработчикам загрузчика.
        /// </summary>
        private (IEnumerable<JObject> Objects, string Message) Get(HttpClient client, string uri, string progress)
        {
            HttpResponseMessage response;
            string text;
            try
            {
                response = client.GetAsync(uri).GetAwaiter().GetResult();
                text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // The same reason is returned, so Load cancels after the handler has been told.
                OnConnectionError(ex.Message);
                return (Enumerable.Empty<JObject>(), ex.Message);
            }

            using (response)
            {
                // A body that is not a JSON object, such as an HTML error page, becomes an empty
                // object, so the lookups below yield null.
                var body = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : new JObject();
                // A captcha is recognised only on status 429 with a captcha field; a 429 without
                // one falls through to the general refusal.
                if (response.StatusCode == HttpStatusCode.TooManyRequests && body["captcha"] != null)
                {
                    OnCaptcha(Convert.FromBase64String((string)body["captcha"]), (string)body["message"], progress);
                    return (Enumerable.Empty<JObject>(), (string)body["message"]);
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Without a message from the service, the reason is the status, e.g. "503
                    // Service Unavailable".
                    return (Enumerable.Empty<JObject>(), "Росреестр Онлайн отказал: " + ((string)body["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}"));
                }

                // Entries of the objects array that are not JSON objects are skipped, and a
                // missing array counts as success with nothing found.
                return (body["objects"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>(), null);
            }
        }
    }
}
