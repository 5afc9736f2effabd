/*
 * Runs SMEV 3 exchange for an object's documents, on top of a Smev3Adapter for storage and a
 * Smev3Transport for the server. The only shared state is the container stored by Initialize,
 * which Resolve falls back to when the caller passes no scope. SendRequest and SendResponse both
 * go through Send. For each distinct link, Send gets content from the object's service function,
 * checks that it is XML, sends it, and records the message only after the server accepts it.
 * ShowResponse takes the last sent request for each link, fetches and stores a missing answer, and
 * renders an HTML protocol. All asynchronous calls are blocked on synchronously.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.Exceptions;
using Allabex.SMEV.DomainModels.Tools;
using Allabex.SMEV.DomainObjects;
using Autofac;

namespace Allabex.SMEV.DomainModels.Smev3.Adapter
{
    /// <summary>
    /// Операции СМЭВ 3 над документами объекта: отправка запросов и ответов, показ ответов на запросы.
    /// Части обмена (<see cref="Smev3Adapter"/>, <see cref="Smev3Transport"/>) берутся из контейнера, который
    /// передал <see cref="SmevInitializer"/>, либо из переданной области.
    /// </summary>
    public static class Smev3AdapterManager
    {
        /// <summary>
        /// The container set by Initialize. It is written and read with Volatile, so a scope set on
        /// one thread is seen by callers on other threads.
        /// </summary>
        private static ILifetimeScope m_scope;

        /// <summary>
        /// Контейнер, из которого берутся части обмена.
        /// </summary>
        internal static void Initialize(ILifetimeScope scope)
        {
            Volatile.Write(ref m_scope, scope);
        }

        /// <summary>
        /// Готовит и отправляет запросы документов <paramref name="links"/> объекта <paramref name="objCode"/>: содержимое
        /// запроса даёт функция запроса службы СМЭВ 3 объекта. Отправленный запрос записывается в сообщения документа.
        /// </summary>
        /// <param name="scope">Область, из которой берутся части обмена; null — контейнер <see cref="SmevInitializer"/>.</param>
        /// <returns>Протокол по каждому документу.</returns>
        public static IEnumerable<Smev3OutData> SendRequest(ILifetimeScope scope, DataSource dataSource, string objCode, List<string> links)
        {
            return Send(scope, dataSource, objCode, links, false);
        }

        /// <summary>
        /// Готовит и отправляет ответы документов <paramref name="links"/> на запросы, полученные для них: содержимое
        /// ответа даёт функция ответа службы СМЭВ 3 объекта.
        /// </summary>
        /// <param name="scope">Область, из которой берутся части обмена; null — контейнер <see cref="SmevInitializer"/>.</param>
        /// <returns>Протокол по каждому документу.</returns>
        public static IEnumerable<Smev3OutData> SendResponse(ILifetimeScope scope, DataSource dataSource, string objCode, List<string> links)
        {
            return Send(scope, dataSource, objCode, links, true);
        }

        /// <summary>
        /// Ответы на запросы документов <paramref name="links"/>: ещё не полученный ответ запрашивается у сервера СМЭВ 3
        /// и записывается. Документы без отправленных запросов пропускаются.
        /// </summary>
        /// <param name="scope">Область, из которой берутся части обмена; null — контейнер <see cref="SmevInitializer"/>.</param>
        public static List<Smev3RequestInfo> ShowResponse(ILifetimeScope scope, DataSource dataSource, string objCode, List<string> links, ShowResponseMode mode)
        {
            var (adapter, transport) = Resolve(scope);
            var args = new CommandArguments(dataSource);
            var result = new List<Smev3RequestInfo>();
            foreach (var link in Distinct(links))
            {
                var message = adapter.GetLastMessageAsync(args, objCode, link, Smev3Adapter.KIND_REQUEST).GetAwaiter().GetResult();
                // A link with no sent request gets no entry, so the result can be shorter than the
                // list of links.
                if (message == null)
                {
                    continue;
                }

                var info = new Smev3RequestInfo
                {
                    Link = link,
                    MessageId = (Guid)message["message_id"],
                    Response = message["response"] as string,
                    ResponseStatus = message["response_status"] as string
                };
                // The server is asked only when no response is stored. If the server returns null
                // content, SaveAnswerAsync leaves response and answered NULL, so the next call
                // asks the server again.
                if (info.Response == null)
                {
                    var answer = transport.GetResponseAsync(info.MessageId).GetAwaiter().GetResult();
                    info.ResponseStatus = answer.Status;
                    info.Response = answer.Content;
                    adapter.SaveAnswerAsync(args, info.MessageId, answer.Status, answer.Content).GetAwaiter().GetResult();
                }

                info.HtmlProtocol = MakeResponseProtocol(objCode, info, (DateTime)message["created"], message["content"] as string);
                result.Add(info);
            }

            return result;
        }

        private static IEnumerable<Smev3OutData> Send(ILifetimeScope scope, DataSource dataSource, string objCode, List<string> links, bool isResponse)
        {
            var (adapter, transport) = Resolve(scope);
            var args = new CommandArguments(dataSource);
            // The service is looked up once for all links. If the object has none, procedure is
            // null and every link gets the error below.
            var service = adapter.GetServiceAsync(args, objCode).GetAwaiter().GetResult();
            var procedure = isResponse ? service?.ResponseProc : service?.RequestProc;
            var result = new List<Smev3OutData>();
            foreach (var link in Distinct(links))
            {
                var protocol = new Protocol($"Документ {link}");
                var data = new Smev3OutData { Link = link, Protocol = protocol };
                // The entry is added before any check so that every link appears in the result.
                // MessageId is set only after a successful send and save.
                result.Add(data);
                if (string.IsNullOrWhiteSpace(procedure))
                {
                    protocol.Errors.Add($"У объекта {objCode} нет службы СМЭВ 3 для {(isResponse ? "ответов" : "запросов")}.");
                    continue;
                }

                Guid? replyTo = null;
                // A response must refer to the last incoming request for the same document;
                // without one, nothing is sent for that link.
                if (isResponse)
                {
                    var incoming = adapter.GetLastMessageAsync(args, objCode, link, Smev3Adapter.KIND_INCOMING).GetAwaiter().GetResult();
                    if (incoming == null)
                    {
                        protocol.Errors.Add("Нет полученного запроса, на который отвечает документ.");
                        continue;
                    }

                    replyTo = (Guid)incoming["message_id"];
                }

                // service has a value here, because a non-blank procedure can only come from it.
                var check = protocol.AddInner($"Сообщение «{service.Value.Name}»");
                var content = adapter.GetContentAsync(args, procedure, link).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(content))
                {
                    check.Errors.Add("Нет данных документа для сообщения.");
                    continue;
                }

                try
                {
                    // The XML is parsed only to validate it; the original string is what gets sent
                    // and stored.
                    XDocument.Parse(content);
                }
                catch (XmlException ex)
                {
                    check.Errors.Add("Сообщение не является XML: " + ex.Message);
                    continue;
                }

                // One new id is used both for sending and for the stored row, so ShowResponse can
                // later ask the transport for the answer by that id.
                var messageId = Guid.NewGuid();
                string refusal;
                try
                {
                    // A non-null return is treated as the server's refusal text. Exceptions other
                    // than the three caught kinds are not caught here and abort the whole batch,
                    // including links not yet processed.
                    refusal = isResponse
                        ? transport.SendResponseAsync(messageId, replyTo.Value, content).GetAwaiter().GetResult()
                        : transport.SendRequestAsync(messageId, content).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is SoftException)
                {
                    refusal = "Сервер СМЭВ 3 недоступен: " + ex.Message;
                }

                if (refusal != null)
                {
                    // The refusal goes into its own section of the protocol, next to the message
                    // check section.
                    protocol.AddInner("Отправка в СМЭВ 3").Errors.Add(refusal);
                    continue;
                }

                // A message is stored only after the transport accepts it, so a refused or failed
                // send leaves no row.
                adapter.SaveMessageAsync(args, messageId, objCode, link, isResponse ? Smev3Adapter.KIND_RESPONSE : Smev3Adapter.KIND_REQUEST, replyTo, content)
                    .GetAwaiter().GetResult();
                data.MessageId = messageId;
            }

            return result;
        }

        /// <summary>
        /// Builds the protocol page. Every value that comes from data is HTML-encoded, and both
        /// request and response are shown pretty-printed when they parse as XML.
        /// </summary>
        private static HtmlResult MakeResponseProtocol(string objCode, Smev3RequestInfo info, DateTime created, string request)
        {
            var build = new StringBuilder();
            build.Append("<DIV><H4>Запрос СМЭВ 3 документа ").Append(WebUtility.HtmlEncode(info.Link)).Append(" (").Append(WebUtility.HtmlEncode(objCode)).Append(")</H4>");
            build.Append("<TABLE CLASS=\"GRID_IN\" CELLSPACING=\"1\" CELLPADDING=\"2\">");
            AppendRow(build, "Идентификатор сообщения", info.MessageId.ToString());
            AppendRow(build, "Отправлен", created.ToString("dd.MM.yyyy HH:mm:ss"));
            // A null status, meaning no answer was ever stored or received, is shown as the "no
            // answer" text.
            AppendRow(build, "Состояние ответа", info.ResponseStatus ?? "Нет ответа");
            build.Append("</TABLE>");
            build.Append("<H5>Запрос</H5><PRE>").Append(WebUtility.HtmlEncode(Indent(request))).Append("</PRE>");
            build.Append("<H5>Ответ</H5>");
            build.Append(info.Response == null ? "<P>Ответ ещё не получен.</P>" : "<PRE>" + WebUtility.HtmlEncode(Indent(info.Response)) + "</PRE>");
            build.Append("</DIV>");

            var footer = new StringBuilder();
            Allabex.Core.DomainObjects.DataHelpers.HtmlReportHelper.GetHtmlCoverEnd(footer);
            return new HtmlResult(build.ToString(), 0) { HtmlFooter = footer.ToString() };
        }

        private static void AppendRow(StringBuilder build, string name, string value)
        {
            build.Append("<TR class=\"ODD\"><TD>").Append(WebUtility.HtmlEncode(name)).Append("</TD><TD>").Append(WebUtility.HtmlEncode(value)).Append("</TD></TR>");
        }

        /// <summary>
        /// Re-serializes well-formed XML with indentation. Text that is not XML is returned
        /// unchanged, so the protocol still shows it.
        /// </summary>
        private static string Indent(string xml)
        {
            try
            {
                return XDocument.Parse(xml).ToString();
            }
            catch (XmlException)
            {
                return xml;
            }
        }

        private static IEnumerable<string> Distinct(List<string> links)
        {
            // A null list is treated as empty. Blank entries are dropped, and trimming happens
            // before de-duplication, so [" A1", "A1", ""] becomes ["A1"]. Comparison stays
            // case-sensitive.
            return (links ?? new List<string>()).Where(link => !string.IsNullOrWhiteSpace(link)).Select(link => link.Trim()).Distinct();
        }

        private static (Smev3Adapter, Smev3Transport) Resolve(ILifetimeScope scope)
        {
            // An explicit scope takes priority over the container from Initialize. If there is
            // neither, every public operation fails before any database or server call.
            var container = scope ?? Volatile.Read(ref m_scope) ?? throw new InvalidOperationException("Обмен СМЭВ 3 не запущен (SmevInitializer.Start).");
            return (container.Resolve<Smev3Adapter>(), container.Resolve<Smev3Transport>());
        }
    }
}
