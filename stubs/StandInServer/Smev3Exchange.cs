// Stand-in for the SMEV 3 interchange (the state message exchange) that web_core's Smev3Transport talks to,
// under /smev3. It is no SOAP server and checks no signature: a request or a response is accepted when its
// content is well-formed XML, and every accepted request is answered at once. Messages live in memory and
// are lost when the process stops.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace StandInServer
{
    public sealed class Smev3Exchange
    {
        public const string BASE_PATH = "/smev3";

        private readonly ConcurrentDictionary<Guid, string> m_answers = new ConcurrentDictionary<Guid, string>();

        public void MapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPost(BASE_PATH + "/requests", (Func<HttpContext, Task<IResult>>)SendRequest);
            endpoints.MapPost(BASE_PATH + "/responses", (Func<HttpContext, Task<IResult>>)SendResponse);
            endpoints.MapGet(BASE_PATH + "/requests/{messageId:guid}/response", (Func<Guid, IResult>)GetResponse);
        }

        /// <summary>
        /// A consumer's request {messageId, content}: accepted and answered with the provider's response.
        /// </summary>
        private async Task<IResult> SendRequest(HttpContext context)
        {
            var (messageId, content, error) = await ReadMessageAsync(context);
            if (error != null)
            {
                return error;
            }

            var answer = new XElement(XName.Get("Response", "urn://stand-in/smev3"),
                new XElement(XName.Get("RequestMessageId", "urn://stand-in/smev3"), messageId),
                new XElement(XName.Get("RequestElement", "urn://stand-in/smev3"), content.Root.Name.LocalName),
                new XElement(XName.Get("Result", "urn://stand-in/smev3"), "Сведения предоставлены"));
            if (!m_answers.TryAdd(messageId, answer.ToString(SaveOptions.DisableFormatting)))
            {
                return Refuse(HttpStatusCode.Conflict, $"Сообщение {messageId} уже принято.");
            }

            return Results.Json(new { messageId, status = "accepted" });
        }

        /// <summary>
        /// A provider's response {messageId, replyTo, content}: accepted when its content is XML.
        /// </summary>
        private async Task<IResult> SendResponse(HttpContext context)
        {
            var (messageId, _, error) = await ReadMessageAsync(context);
            return error ?? Results.Json(new { messageId, status = "accepted" });
        }

        /// <summary>
        /// The response to an accepted request.
        /// </summary>
        private IResult GetResponse(Guid messageId)
        {
            return m_answers.TryGetValue(messageId, out var answer)
                ? Results.Json(new { messageId, status = "Ответ получен", content = answer })
                : Refuse(HttpStatusCode.NotFound, $"Запрос {messageId} не поступал.");
        }

        private static async Task<(Guid, XDocument, IResult)> ReadMessageAsync(HttpContext context)
        {
            try
            {
                using (var body = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    var root = body.RootElement;
                    var messageId = root.GetProperty("messageId").GetGuid();
                    var content = XDocument.Parse(root.GetProperty("content").GetString() ?? string.Empty);
                    return (messageId, content, null);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is FormatException || ex is InvalidOperationException)
            {
                return (Guid.Empty, null, Refuse(HttpStatusCode.BadRequest, "Сообщение должно содержать messageId и content."));
            }
            catch (XmlException ex)
            {
                return (Guid.Empty, null, Refuse(HttpStatusCode.BadRequest, "Содержимое сообщения не является XML: " + ex.Message));
            }
        }

        private static IResult Refuse(HttpStatusCode code, string message)
        {
            return Results.Json(new { message }, statusCode: (int)code);
        }
    }
}
