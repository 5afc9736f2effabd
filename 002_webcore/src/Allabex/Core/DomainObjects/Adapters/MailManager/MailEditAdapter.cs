/*
 * Reads and changes the current participant's view of internal mail. Every statement takes the
 * participant from CURRENT_UID inside the SQL, not from an argument. Letter content is stored in
 * dbo.mail_message. Per-receiver state (read flag, folder and remark) is stored in
 * dbo.mail_receiver rows keyed by the receiver's uid. Reads go through the VisibleSql condition,
 * so only letters the participant sent or received come back. DeleteMailAsync runs all its
 * statements in one InTransactionAsync callback, and the order of those statements decides when a
 * letter row is removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.MailManager;

namespace Allabex.Core.DomainObjects.Adapters.MailManager
{
    /// <summary>
    /// Письма текущего участника: чтение, вложения, отметки о прочтении, ремарки, папки и удаление.
    /// Участнику видны письма, которые он отправил или получил.
    /// </summary>
    public class MailEditAdapter : BaseMailAdapter
    {
        /// <summary>
        /// Expects the surrounding query to alias dbo.mail_message as m. The participant id is
        /// worked out by the database each time the query runs.
        /// </summary>
        private const string VisibleSql =
            "(m.sender_uid = " + CURRENT_UID + " OR EXISTS (SELECT 1 FROM dbo.mail_receiver v WHERE v.mail_id = m.id AND v.uid = " + CURRENT_UID + "))";

        /// <summary>
        /// The LEFT JOIN keeps letters that the participant only sent. For those, the r columns are
        /// NULL and outgoing is true. A letter sent to oneself has a receiver row, so it reads as
        /// not outgoing.
        /// </summary>
        private const string MailSql =
            "SELECT m.id, m.type, m.date, m.theme, m.body, m.text_body, m.state, m.sender_uid, m.sender_name, m.send_to, m.is_draft, m.sign, " +
            "r.is_read, r.folder, r.status, r.uid IS NULL AS outgoing " +
            "FROM dbo.mail_message m LEFT JOIN dbo.mail_receiver r ON r.mail_id = m.id AND r.uid = " + CURRENT_UID + " " +
            "WHERE m.id = $1 AND " + VisibleSql;

        /// <summary>
        /// Письмо с получателями, списком вложений и связанными документами; null, если его нет или
        /// участнику оно не видно.
        /// </summary>
        public async Task<MailData> LoadMailAsync(CommandArguments args, int id, CancellationToken cancellationToken = default)
        {
            // The id is passed as $1. No row means either the letter does not exist or it is not
            // visible, and the caller cannot tell which.
            var table = await DataProvider.GetDataTableAsync(AdapterSql.With(args, id), CommandType.Text, MailSql, cancellationToken);
            if (table.Rows.Count == 0)
            {
                return null;
            }

            var row = table.Rows[0];
            // For an outgoing letter, r.is_read and r.folder are NULL, so IsRead falls back to
            // true and Folder to 0. These fallbacks match the fixed values the mailbox query gives
            // sent letters.
            var mail = new MailData
            {
                ID = id,
                Type = (MailType)Convert.ToInt32(row["type"]),
                Date = (DateTime)row["date"],
                Theme = row["theme"] as string,
                Body = row["body"] as string,
                TextBody = row["text_body"] as string,
                State = (MailState)Convert.ToInt32(row["state"]),
                From = Convert.ToInt32(row["sender_uid"]),
                FromName = row["sender_name"] as string,
                SendToText = row["send_to"] as string,
                IsDraft = (bool)row["is_draft"],
                Sign = row["sign"] as string,
                Outgoing = (bool)row["outgoing"],
                IsRead = row["is_read"] is bool read ? read : true,
                Folder = row["folder"] is int folder ? folder : 0,
                Status = row["status"] as string
            };

            // All receivers of a visible letter are listed, not only the current participant. Each
            // entry is keyed by uid and holds the role name twice. A uid with no role has a null
            // name.
            var receivers = await DataProvider.GetDataTableAsync(AdapterSql.With(args, id), CommandType.Text,
                "SELECT uid, name FROM dbo.mail_receiver WHERE mail_id = $1 ORDER BY name", cancellationToken);
            foreach (DataRow receiver in receivers.Rows)
            {
                var name = receiver["name"] as string;
                mail.SendTo[(int)receiver["uid"]] = new[] { name, name };
            }

            // Only the size is computed here, with length(content), so the attachment bytes are
            // not transferred. The bigint cast matches the (long) unboxing below.
            // GetAttachmentAsync fetches the content itself.
            var attachments = await DataProvider.GetDataTableAsync(AdapterSql.With(args, id), CommandType.Text,
                "SELECT id, name, length(content)::bigint AS size FROM dbo.mail_attachment WHERE mail_id = $1 ORDER BY id", cancellationToken);
            foreach (DataRow attachment in attachments.Rows)
            {
                mail.Attachments.Add(new MailAttachment { ID = (int)attachment["id"], Name = attachment["name"] as string, Size = (long)attachment["size"] });
            }

            // Keeps FilesCount consistent with the FILES column that the mailbox query reports.
            mail.FilesCount = mail.Attachments.Count;

            // link may be NULL in the database; "as int?" turns that into null.
            var documents = await DataProvider.GetDataTableAsync(AdapterSql.With(args, id), CommandType.Text,
                "SELECT obj_code, link, name FROM dbo.mail_related_document WHERE mail_id = $1", cancellationToken);
            foreach (DataRow document in documents.Rows)
            {
                mail.RelatedDocuments.Add(new MailRelatedDocument { ObjCode = document["obj_code"] as string, Link = document["link"] as int?, Name = document["name"] as string });
            }

            return mail;
        }

        /// <summary>
        /// Имя и содержимое вложения; null, если его нет или письмо участнику не видно.
        /// </summary>
        public async Task<Tuple<string, byte[]>> GetAttachmentAsync(CommandArguments args, int mailId, int attachId, CancellationToken cancellationToken = default)
        {
            // The join back to mail_message applies VisibleSql again, and both ids must match. An
            // attachment that belongs to another letter or to an invisible letter returns null.
            var table = await DataProvider.GetDataTableAsync(AdapterSql.With(args, mailId, attachId), CommandType.Text,
                "SELECT a.name, a.content FROM dbo.mail_attachment a JOIN dbo.mail_message m ON m.id = a.mail_id " +
                "WHERE a.mail_id = $1 AND a.id = $2 AND " + VisibleSql, cancellationToken);
            return table.Rows.Count == 0 ? null : Tuple.Create((string)table.Rows[0]["name"], (byte[])table.Rows[0]["content"]);
        }

        /// <summary>
        /// Отмечает полученные письма прочитанными; возвращает число отмеченных.
        /// </summary>
        public Task<int> ReadMailAsync(CommandArguments args, IEnumerable<int> ids, CancellationToken cancellationToken = default)
        {
            // Only the participant's own receiver rows change. Letters the participant only sent,
            // and unknown ids, are skipped, so the count can be lower than the number of ids.
            // Repeated ids are counted once, and an empty list gives 0.
            return DataProvider.ExecuteNonQueryAsync(AdapterSql.With(args, ids.ToArray()), CommandType.Text,
                "UPDATE dbo.mail_receiver SET is_read = true WHERE uid = " + CURRENT_UID + " AND mail_id = ANY($1::integer[])", cancellationToken);
        }

        /// <summary>
        /// Задаёт ремарку полученного письма; возвращает число изменённых писем (0 или 1).
        /// </summary>
        public Task<int> SaveStatusAsync(CommandArguments args, int id, string status, CancellationToken cancellationToken = default)
        {
            // Returns 0 when the participant is not a receiver of the letter, for example when the
            // letter is outgoing only or does not exist.
            return DataProvider.ExecuteNonQueryAsync(AdapterSql.With(args, id, status), CommandType.Text,
                "UPDATE dbo.mail_receiver SET status = $2 WHERE mail_id = $1 AND uid = " + CURRENT_UID, cancellationToken);
        }

        /// <summary>
        /// Удаляет письма у участника (type 0), переносит полученные в папку (1) или из папки (2).
        /// Удалённое письмо исчезает из базы, когда его не осталось ни у отправителя, ни у получателей;
        /// черновик удаляется сразу. Возвращает идентификаторы затронутых писем.
        /// </summary>
        public Task<List<int>> DeleteMailAsync(CommandArguments args, IEnumerable<int> ids, int type, CancellationToken cancellationToken = default)
        {
            // The ids are materialised once because several statements reuse them as $1.
            var links = ids.ToArray();
            return AdapterSql.InTransactionAsync(args, async commands =>
            {
                // Type 1 sets folder to 1 and type 2 sets it back to 0. Only received letters
                // move. Any type value other than 1 or 2, not only 0, goes on to deletion.
                if (type == 1 || type == 2)
                {
                    return await commands.IdsAsync("UPDATE dbo.mail_receiver SET folder = $2 WHERE uid = " + CURRENT_UID + " AND mail_id = ANY($1::integer[]) RETURNING mail_id",
                        links, type == 1 ? 1 : 0);
                }

                // A draft is deleted outright, but only by its sender. This runs first, so the
                // statements after it no longer find that letter.
                var affected = await commands.IdsAsync("DELETE FROM dbo.mail_message WHERE id = ANY($1::integer[]) AND is_draft AND sender_uid = " + CURRENT_UID + " RETURNING id", links);
                // Removes only the participant's own receiver row; other receivers keep their
                // copies.
                affected.AddRange(await commands.IdsAsync("DELETE FROM dbo.mail_receiver WHERE uid = " + CURRENT_UID + " AND mail_id = ANY($1::integer[]) RETURNING mail_id", links));
                // The sender's copy is only flagged, because receivers may still hold the letter.
                affected.AddRange(await commands.IdsAsync("UPDATE dbo.mail_message SET sender_deleted = true WHERE sender_uid = " + CURRENT_UID + " AND id = ANY($1::integer[]) RETURNING id", links));
                // The letter row goes once the sender has flagged it and no receiver rows remain.
                // Example: A sends to B and A deletes it, so the letter is flagged but stays for
                // B. When B later deletes it, this statement removes the letter. A letter sent to
                // oneself meets both conditions in one call. This statement adds nothing to
                // affected.
                await commands.ExecuteAsync("DELETE FROM dbo.mail_message m WHERE m.id = ANY($1::integer[]) AND m.sender_deleted " +
                    "AND NOT EXISTS (SELECT 1 FROM dbo.mail_receiver r WHERE r.mail_id = m.id)", links);
                // Distinct is needed because a letter sent to oneself is returned by both the
                // receiver delete and the sender update.
                return affected.Distinct().ToList();
            }, cancellationToken);
        }
    }
}
