/*
 * Sends a letter, or saves a draft, for the connection user inside one InTransactionAsync
 * callback. The steps are: create or rewrite the message row, write the receivers, fill the
 * send_to text, then add attachments read from file paths and the related documents. A
 * SoftException thrown inside the callback stops the remaining steps.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.MailManager;
using Allabex.Core.Exceptions;

namespace Allabex.Core.DomainObjects.Adapters.MailManager
{
    /// <summary>
    /// Отправка писем: письмо, его получатели (группы раскрываются в участников), вложения и
    /// связанные документы записываются одной транзакцией.
    /// </summary>
    public class MailListAdapter : BaseMailAdapter
    {
        /// <summary>
        /// sender_name is taken from current_user. The parameters $1 to $7 follow the order of the
        /// ScalarAsync call in the insert branch.
        /// </summary>
        private const string InsertSql =
            "INSERT INTO dbo.mail_message (sender_uid, sender_name, theme, body, text_body, state, type, is_draft, sign) " +
            "VALUES (" + CURRENT_UID + ", current_user, $1, $2, $3, $4, $5, $6, $7) RETURNING id";

        /// <summary>
        /// Only the sender's own draft matches. A letter that was already sent, or someone else's
        /// draft, updates no row and returns no id. The date is reset to now() on every save.
        /// </summary>
        private const string UpdateDraftSql =
            "UPDATE dbo.mail_message SET theme = $2, body = $3, text_body = $4, state = $5, type = $6, is_draft = $7, sign = $8, date = now() " +
            "WHERE id = $1 AND is_draft AND sender_uid = " + CURRENT_UID + " RETURNING id";

        /// <summary>
        /// Positive ids are users, and negative ids are groups matched through -group_id. Zero is
        /// ignored. For example, [5, -3] gives user 5 plus the members of group 3. UNION removes a
        /// user who is both listed and a group member. The LEFT JOIN keeps uids with no role, with
        /// a NULL name, and conflicting rows are skipped.
        /// </summary>
        private const string InsertReceiversSql =
            "INSERT INTO dbo.mail_receiver (mail_id, uid, name) " +
            "SELECT $1, u.uid, r.rolname FROM (" +
            "SELECT x.uid FROM unnest($2::integer[]) AS x(uid) WHERE x.uid > 0 " +
            "UNION SELECT gm.uid FROM dbo.mail_group_member gm WHERE -gm.group_id = ANY($2::integer[])" +
            ") u LEFT JOIN pg_catalog.pg_roles r ON r.oid::integer = u.uid " +
            "ON CONFLICT DO NOTHING";

        /// <summary>
        /// When $2 is NULL, the text is built from the receiver names in name order, with the uid
        /// used for an unnamed receiver. For example, ivanov and petrov give "ivanov, petrov".
        /// </summary>
        private const string SendToTextSql =
            "UPDATE dbo.mail_message SET send_to = COALESCE($2, (SELECT string_agg(COALESCE(name, uid::text), ', ' ORDER BY name) FROM dbo.mail_receiver WHERE mail_id = $1)) " +
            "WHERE id = $1";

        /// <summary>
        /// Отправляет письмо (или сохраняет черновик) от имени пользователя подключения; письмо с
        /// ID &gt; 0 — ранее сохранённый черновик. Возвращает идентификатор письма.
        /// </summary>
        /// <exception cref="SoftException">Черновик не найден или у письма (не черновика) нет получателей.</exception>
        public Task<int> SendMailAsync(CommandArguments args, MailData mail, CancellationToken cancellationToken = default)
        {
            return AdapterSql.InTransactionAsync(args, async commands =>
            {
                int id;
                if (mail.ID > 0)
                {
                    // The arguments follow $1 to $8 of UpdateDraftSql, and the enums are stored as
                    // integers.
                    var draft = await commands.ScalarAsync(UpdateDraftSql, mail.ID, mail.Theme, mail.Body, mail.TextBody, (int)mail.State, (int)mail.Type, mail.IsDraft, mail.Sign);
                    if (draft == null)
                    {
                        // Reached when no row matched the draft update.
                        throw new SoftException("#msg#Черновик письма не найден");
                    }

                    id = (int)draft;
                    // Receivers and related documents are cleared, so the lists below replace
                    // them. Existing attachments are not deleted, so new files are added alongside
                    // them.
                    await commands.ExecuteAsync("DELETE FROM dbo.mail_receiver WHERE mail_id = $1", id);
                    await commands.ExecuteAsync("DELETE FROM dbo.mail_related_document WHERE mail_id = $1", id);
                }
                else
                {
                    id = (int)await commands.ScalarAsync(InsertSql, mail.Theme, mail.Body, mail.TextBody, (int)mail.State, (int)mail.Type, mail.IsDraft, mail.Sign);
                }

                // The count is the number of rows actually inserted. A list that holds only empty
                // groups, or only 0, counts as 0.
                var receivers = await commands.ExecuteAsync(InsertReceiversSql, id, (mail.SendTo?.Keys ?? Enumerable.Empty<int>()).ToArray());
                // A draft may be saved without receivers, but a letter being sent needs at least
                // one.
                if (receivers == 0 && !mail.IsDraft)
                {
                    throw new SoftException("#msg#Не указаны получатели письма");
                }

                // Blank text becomes NULL, so the SQL builds send_to from the receiver names.
                await commands.ExecuteAsync(SendToTextSql, id, string.IsNullOrWhiteSpace(mail.SendToText) ? null : mail.SendToText);

                foreach (var file in mail.Files ?? Enumerable.Empty<string>())
                {
                    // Each entry is a file path read fully into memory. Only the file name,
                    // without its directory, is stored.
                    var content = await File.ReadAllBytesAsync(file, cancellationToken);
                    await commands.ExecuteAsync("INSERT INTO dbo.mail_attachment (mail_id, name, content) VALUES ($1, $2, $3)", id, Path.GetFileName(file), content);
                }

                foreach (var document in mail.RelatedDocuments ?? Enumerable.Empty<MailRelatedDocument>())
                {
                    await commands.ExecuteAsync("INSERT INTO dbo.mail_related_document (mail_id, obj_code, link, name) VALUES ($1, $2, $3, $4)",
                        id, document.ObjCode, document.Link, document.Name);
                }

                // Returns the id of the draft that was updated or of the row just inserted.
                return id;
            }, cancellationToken);
        }
    }
}
