/*
 * Builds the current participant's mailbox with one query and turns its rows into MailData.
 * LoadDataAsync returns the raw DataSet. BuildMailGroupOutcome then reads table 0 by the quoted
 * uppercase column names, so the SQL aliases and the row reads must change together.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.MailManager;

namespace Allabex.Core.DomainObjects.Adapters.MailManager
{
    /// <summary>
    /// Почтовый ящик текущего участника: входящие (он среди получателей) и исходящие (он
    /// отправитель), новые сверху. Письмо самому себе стоит в ящике один раз, среди входящих.
    /// </summary>
    public class MailGroupAdapter : BaseMailAdapter
    {
        /// <summary>
        /// The first branch returns received non-draft letters, with the participant's own read
        /// flag, folder and remark. The second branch returns letters the participant sent that are
        /// not flagged sender_deleted, with fixed IS_READ true, FOLDER 0, STATUS NULL and OUTGOING
        /// true. Drafts always appear in the second branch. A sent letter with the participant
        /// among its receivers is left out of the second branch, so it shows once as incoming.
        /// Column names come from the first branch. Sorting by ID DESC breaks ties between equal
        /// dates.
        /// </summary>
        private const string MailBoxSql =
            "SELECT m.id AS \"ID\", m.type AS \"TYPE\", m.date AS \"DATE\", m.body AS \"MSG\", m.theme AS \"THEME\", m.state AS \"STATE\", " +
            "m.sender_uid AS \"FROM_UID\", m.sender_name AS \"FROM_NAME\", m.send_to AS \"SEND_TO\", m.is_draft AS \"IS_DRAFT\", " +
            "r.is_read AS \"IS_READ\", r.folder AS \"FOLDER\", r.status AS \"STATUS\", false AS \"OUTGOING\", " +
            "(SELECT count(*) FROM dbo.mail_attachment a WHERE a.mail_id = m.id)::integer AS \"FILES\" " +
            "FROM dbo.mail_message m JOIN dbo.mail_receiver r ON r.mail_id = m.id AND r.uid = " + CURRENT_UID + " " +
            "WHERE NOT m.is_draft " +
            "UNION ALL " +
            "SELECT m.id, m.type, m.date, m.body, m.theme, m.state, m.sender_uid, m.sender_name, m.send_to, m.is_draft, " +
            "true, 0, NULL, true, (SELECT count(*) FROM dbo.mail_attachment a WHERE a.mail_id = m.id)::integer " +
            "FROM dbo.mail_message m WHERE m.sender_uid = " + CURRENT_UID + " AND NOT m.sender_deleted " +
            "AND (m.is_draft OR NOT EXISTS (SELECT 1 FROM dbo.mail_receiver s WHERE s.mail_id = m.id AND s.uid = " + CURRENT_UID + ")) " +
            "ORDER BY \"DATE\" DESC, \"ID\" DESC";

        /// <summary>
        /// Письма ящика одной таблицей (ID, TYPE, DATE, MSG, THEME, STATE, FROM_UID, FROM_NAME, SEND_TO,
        /// IS_DRAFT, IS_READ, FOLDER, STATUS, OUTGOING, FILES). Ящик читается целиком.
        /// </summary>
        public async Task<RelationalOutcome> LoadDataAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // No parameters are passed, since the participant comes from CURRENT_UID inside the
            // SQL.
            var data = await DataProvider.GetDataSetAsync(AdapterSql.With(args), CommandType.Text, MailBoxSql, cancellationToken);
            return new RelationalOutcome(data);
        }

        /// <summary>
        /// Заполняет ящик письмами из таблицы <see cref="LoadDataAsync"/>.
        /// </summary>
        public void BuildMailGroupOutcome(CommandArguments args, MailGroupOutcome outcome, DataSet data)
        {
            // A null or empty DataSet leaves the outcome unchanged.
            if (data == null || data.Tables.Count == 0)
            {
                return;
            }

            // Rows are appended in query order, newest first, after any messages the outcome
            // already holds.
            foreach (DataRow row in data.Tables[0].Rows)
            {
                outcome.Messages.Add(new MailData
                {
                    ID = Convert.ToInt32(row["ID"]),
                    Type = (MailType)Convert.ToInt32(row["TYPE"]),
                    Date = (DateTime)row["DATE"],
                    Body = row["MSG"] as string,
                    Theme = row["THEME"] as string,
                    State = (MailState)Convert.ToInt32(row["STATE"]),
                    From = Convert.ToInt32(row["FROM_UID"]),
                    FromName = row["FROM_NAME"] as string,
                    SendToText = row["SEND_TO"] as string,
                    IsDraft = (bool)row["IS_DRAFT"],
                    IsRead = (bool)row["IS_READ"],
                    Folder = Convert.ToInt32(row["FOLDER"]),
                    Status = row["STATUS"] as string,
                    Outgoing = (bool)row["OUTGOING"],
                    FilesCount = Convert.ToInt32(row["FILES"])
                });
            }
        }
    }
}
