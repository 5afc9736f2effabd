using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Meta.DomainObjects.Adapters;

namespace Allabex.SMEV.DomainModels.Smev3.Adapter
{
    /// <summary>
    /// Данные обмена СМЭВ 3 в базе: службы объектов (dbo.smev3_service), сообщения документов (dbo.smev3_message).
    /// </summary>
    public class Smev3Adapter : MetaObjectAdapter
    {
        /// <summary>
        /// Вид сообщения: запрос, отправленный документом.
        /// </summary>
        public const string KIND_REQUEST = "request";

        /// <summary>
        /// Вид сообщения: запрос, полученный для документа.
        /// </summary>
        public const string KIND_INCOMING = "incoming";

        /// <summary>
        /// Вид сообщения: ответ документа на полученный запрос.
        /// </summary>
        public const string KIND_RESPONSE = "response";

        /// <summary>
        /// Служба СМЭВ 3 объекта: имя, функция запроса и функция ответа; null, если у объекта её нет.
        /// </summary>
        public async Task<(string Name, string RequestProc, string ResponseProc)?> GetServiceAsync(CommandArguments args, string objCode, CancellationToken cancellationToken = default)
        {
            var table = await SelectAsync(args, "SELECT name, request_proc, response_proc FROM dbo.smev3_service WHERE upper(obj_code) = upper($1)",
                cancellationToken, objCode?.Trim());
            if (table.Rows.Count == 0)
            {
                return null;
            }

            var row = table.Rows[0];
            return ((string)row["name"], row["request_proc"] as string, row["response_proc"] as string);
        }

        /// <summary>
        /// Содержимое сообщения документа: значение функции <paramref name="procedure"/>(ссылка); null, если документа нет.
        /// </summary>
        public async Task<string> GetContentAsync(CommandArguments args, string procedure, string link, CancellationToken cancellationToken = default)
        {
            var name = await AssertProcedureAsync(args, procedure, cancellationToken);
            return await DataProvider.ExecuteScalarAsync(Query(args, link), CommandType.Text, $"SELECT {name}($1::text)", cancellationToken) as string;
        }

        /// <summary>
        /// Последнее сообщение вида <paramref name="kind"/> документа: идентификатор, содержимое, ответ и его
        /// состояние; null, если сообщений нет.
        /// </summary>
        public async Task<DataRow> GetLastMessageAsync(CommandArguments args, string objCode, string link, string kind, CancellationToken cancellationToken = default)
        {
            var table = await SelectAsync(args,
                "SELECT message_id, content, status, created, response, response_status, answered FROM dbo.smev3_message " +
                "WHERE upper(obj_code) = upper($1) AND link = $2 AND kind = $3 ORDER BY created DESC LIMIT 1",
                cancellationToken, objCode?.Trim(), link, kind);
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>
        /// Записывает отправленное сообщение документа.
        /// </summary>
        public Task SaveMessageAsync(CommandArguments args, Guid messageId, string objCode, string link, string kind, Guid? replyTo, string content,
            CancellationToken cancellationToken = default)
        {
            return DataProvider.ExecuteNonQueryAsync(Query(args, messageId, objCode.Trim().ToUpperInvariant(), link, kind, replyTo, content), CommandType.Text,
                "INSERT INTO dbo.smev3_message (message_id, obj_code, link, kind, reply_to, content, status) VALUES ($1, $2, $3, $4, $5, $6, 'sent')",
                cancellationToken);
        }

        /// <summary>
        /// Записывает ответ обмена на отправленный запрос.
        /// </summary>
        public Task SaveAnswerAsync(CommandArguments args, Guid messageId, string status, string response, CancellationToken cancellationToken = default)
        {
            return DataProvider.ExecuteNonQueryAsync(Query(args, messageId, status, response), CommandType.Text,
                "UPDATE dbo.smev3_message SET response_status = $2, response = $3, answered = CASE WHEN $3 IS NULL THEN NULL ELSE now() END WHERE message_id = $1",
                cancellationToken);
        }
    }
}
