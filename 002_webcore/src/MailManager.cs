/*
 * Gives one participant's internal mail a single entry point over two adapters. LoadDataAsync
 * sorts a whole mailbox load into the four list properties, while per-message calls go to
 * m_mailEditAdapter (load, mark read, attachments, delete, status) or m_mailListAdapter (send).
 * Attachments are written into a per-mail folder under the user's incoming-files path so they can
 * be downloaded. SendMailAsync looks attachment names up in that same path, and SaveFilesAsync
 * records uploaded files in the session storage. String ids go through ParseId. Methods that use
 * the adapter fields need the three-argument constructor; LoadDataAsync takes its adapter as a
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters.MailManager;
using Allabex.Core.DomainObjects.MailManager;
using Allabex.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using web_core.Models;

namespace web_core
{
    /// <summary>
    /// Внутренняя почта участника: ящик (открытые свойства сериализуются клиенту), письма, вложения и
    /// отправка. Вложения хранятся в базе, а для скачивания выкладываются в папку входящих файлов
    /// пользователя (Profiles/{база}/{пользователь}/Incomes/Files/{письмо}).
    /// </summary>
    public class MailManager
    {
        /// <summary>
        /// Used only by SendMailAsync to pass the built message to the database.
        /// </summary>
        private readonly MailListAdapter m_mailListAdapter;
        /// <summary>
        /// Serves every other per-message operation: loading, marking read, fetching attachments,
        /// deleting or moving, and setting the remark.
        /// </summary>
        private readonly MailEditAdapter m_mailEditAdapter;
        private readonly ISessionStorage m_sessionStorage;

        /// <summary>
        /// Chains to the single-argument constructor first, so the session storage is set before
        /// the adapters are assigned.
        /// </summary>
        public MailManager(MailListAdapter mailListAdapter, MailEditAdapter mailEditAdapter, ISessionStorage sessionStorage)
            : this(sessionStorage)
        {
            m_mailListAdapter = mailListAdapter;
            m_mailEditAdapter = mailEditAdapter;
        }

        /// <summary>
        /// With this constructor both adapters stay null.
        /// </summary>
        public MailManager(ISessionStorage sessionStorage)
        {
            m_sessionStorage = sessionStorage;
        }

        /// <summary>
        /// Полученные письма во входящих.
        /// </summary>
        public List<MailData> Incomes { get; } = new List<MailData>();

        /// <summary>
        /// Полученные письма, перенесённые в папку.
        /// </summary>
        public List<MailData> Saved { get; } = new List<MailData>();

        /// <summary>
        /// Отправленные письма.
        /// </summary>
        public List<MailData> Outcomes { get; } = new List<MailData>();

        /// <summary>
        /// Черновики.
        /// </summary>
        public List<MailData> Drafts { get; } = new List<MailData>();

        /// <summary>
        /// Сведения о письме, связанном с документом.
        /// </summary>
        public class MailRelatedDocumentInfo
        {
            public string ObjCode { get; set; }

            public int? Link { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// Подпись письма.
        /// </summary>
        public class MailSignInfo
        {
            /// <summary>
            /// Подпись (base64).
            /// </summary>
            public string Sign { get; set; }
        }

        /// <summary>
        /// Удаляет выложенные на диск входящие файлы пользователя; они выкладываются снова по запросу.
        /// </summary>
        public static void ClearIncomes(UserSession user)
        {
            // The Incomes folder holds every per-mail attachment folder that GetAttachAsync
            // writes.
            var path = Path.Combine(PathProvider.UserPhysicalProfiles(user), "Incomes");
            // The existence check skips the recursive delete when nothing has been written yet, so
            // the call does nothing instead of failing.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Загружает ящик участника целиком.
        /// </summary>
        public async Task LoadDataAsync(UserSession user, string clientId, MailGroupAdapter mailGroupAdapter, long stamp, CancellationToken cancellationToken = default)
        {
            // The stamp goes into the command arguments of this load only. Other methods build
            // their arguments without it.
            var args = user.CreateCommandArguments(stamp);
            var outcome = await mailGroupAdapter.LoadDataAsync(args, cancellationToken);
            // The mailbox is assembled from the raw outcome data by the adapter itself, then only
            // its Messages are used.
            var box = new MailGroupOutcome();
            mailGroupAdapter.BuildMailGroupOutcome(args, box, outcome.Data);
            // Outgoing messages go to Drafts or Outcomes, and incoming ones with Folder 1 go to
            // Saved. Any other incoming folder value, such as 0, goes to Incomes. The lists are
            // not cleared first, so each call adds to what earlier calls loaded.
            foreach (var mail in box.Messages)
            {
                if (mail.Outgoing)
                {
                    (mail.IsDraft ? Drafts : Outcomes).Add(mail);
                }
                else
                {
                    (mail.Folder == 1 ? Saved : Incomes).Add(mail);
                }
            }
        }

        /// <summary>
        /// Письмо целиком; с upload его вложения выкладываются в папку входящих файлов.
        /// </summary>
        public async Task<MailData> GetMailDataAsync(UserSession user, string clientId, string id, bool upload, CancellationToken cancellationToken = default)
        {
            // ParseId throws before any load when the id is not an integer.
            var mail = await m_mailEditAdapter.LoadMailAsync(user.CreateCommandArguments(), ParseId(id), cancellationToken);
            if (mail == null)
            {
                throw new SoftException("#msg#Письмо не найдено");
            }

            if (upload)
            {
                // Attachments are written one after another. A null result from GetAttachAsync for
                // a missing attachment is ignored here.
                foreach (var attachment in mail.Attachments)
                {
                    await GetAttachAsync(user, mail.ID, attachment.ID, cancellationToken);
                }
            }

            return mail;
        }

        /// <summary>
        /// Открытие письма: с read ("1"/"true") оно отмечается прочитанным.
        /// </summary>
        public async Task<MailData> MailSelectedAsync(UserSession user, string clientId, string id, string read, bool upload, CancellationToken cancellationToken = default)
        {
            // An invalid id makes ReadMailAsync's ParseId throw here, before anything is marked or
            // loaded.
            if (Utils.IsOn(read))
            {
                await ReadMailAsync(user, new List<int> { ParseId(id) }, cancellationToken);
            }

            return await GetMailDataAsync(user, clientId, id, upload, cancellationToken);
        }

        /// <summary>
        /// Отмечает полученные письма прочитанными.
        /// </summary>
        public async Task ReadMailAsync(UserSession user, List<int> links, CancellationToken cancellationToken = default)
        {
            // A null or empty list returns without calling the adapter.
            if (links == null || links.Count == 0)
            {
                return;
            }

            await m_mailEditAdapter.ReadMailAsync(user.CreateCommandArguments(), links, cancellationToken);
        }

        /// <summary>
        /// Выкладывает вложение в папку входящих файлов письма; null, если вложения нет.
        /// </summary>
        public async Task<FileInfo> GetAttachAsync(UserSession user, int mailId, int attachId, CancellationToken cancellationToken = default)
        {
            // The tuple carries the file name in Item1 and the content bytes in Item2.
            var attachment = await m_mailEditAdapter.GetAttachmentAsync(user.CreateCommandArguments(), mailId, attachId, cancellationToken);
            if (attachment == null)
            {
                return null;
            }

            // Each mail id gets its own folder. CreateDirectory does nothing when the folder
            // already exists.
            var folder = PathProvider.IncomesFilesPathPhis(user, $"{mailId}");
            Directory.CreateDirectory(folder);
            // The stored name is sanitized before it becomes a path. WriteAllBytesAsync overwrites
            // a file of the same name left by an earlier call.
            var path = Path.Combine(folder, UtilsFile.ReplaceInvalidCharacters(attachment.Item1));
            await File.WriteAllBytesAsync(path, attachment.Item2, cancellationToken);
            return new FileInfo(path);
        }

        /// <summary>
        /// Отправляет письмо (или сохраняет черновик) и возвращает его. Файлы — полные пути или имена
        /// файлов в папке входящих файлов пользователя; получатели — участники и группы
        /// (отрицательные идентификаторы).
        /// </summary>
        public async Task<MailData> SendMailAsync(UserSession user, string id, string theme, string body, string state, string[] files,
            MailRelatedDocumentInfo[] reldocs, int[] sendToUids, string sendToNames, bool isDraft, MailSignInfo signInfo, CancellationToken cancellationToken = default)
        {
            // Only a draft may have no recipients.
            if (!isDraft && (sendToUids == null || sendToUids.Length == 0))
            {
                throw new SoftException("#msg#Не указаны получатели письма");
            }

            // A non-integer id becomes -1, for example "abc" gives -1 while "42" gives 42. The
            // state is parsed ignoring case, and unknown text falls back to MailState.Default.
            var mail = new MailData
            {
                ID = int.TryParse(id, out var link) ? link : -1,
                Theme = theme,
                Body = body,
                TextBody = body,
                State = Enum.TryParse<MailState>(state, true, out var mailState) ? mailState : MailState.Default,
                IsDraft = isDraft,
                SendToText = sendToNames,
                Sign = signInfo?.Sign
            };

            // Recipients are keyed by uid, so a repeated uid ends up as a single entry. The
            // two-slot value starts empty, and slot 1 is what GetSendToFromTextAsync later reads
            // as the name.
            foreach (var uid in sendToUids ?? Array.Empty<int>())
            {
                mail.SendTo[uid] = new string[] { null, null };
            }

            foreach (var file in files ?? Array.Empty<string>())
            {
                // Rooted paths are used as given. A bare name such as "report.pdf" is sanitized
                // and resolved through IncomesFilesPathPhis for this user.
                var path = Path.IsPathRooted(file) ? file : PathProvider.IncomesFilesPathPhis(user, UtilsFile.ReplaceInvalidCharacters(file));
                // One missing file aborts the whole call before anything is sent.
                if (!File.Exists(path))
                {
                    throw new SoftException($"#msg#Не найден файл вложения {Path.GetFileName(file)}");
                }

                mail.Files.Add(path);
            }

            foreach (var document in reldocs ?? Array.Empty<MailRelatedDocumentInfo>())
            {
                mail.RelatedDocuments.Add(new MailRelatedDocument { ObjCode = document.ObjCode, Link = document.Link, Name = document.Name });
            }

            // The id returned by the send is reloaded with fresh command arguments, so the caller
            // gets the message as the edit adapter loads it.
            var mailId = await m_mailListAdapter.SendMailAsync(user.CreateCommandArguments(), mail, cancellationToken);
            return await m_mailEditAdapter.LoadMailAsync(user.CreateCommandArguments(), mailId, cancellationToken);
        }

        /// <summary>
        /// Удаляет письма (type 0), переносит в папку (1) или из папки (2); возвращает затронутые письма.
        /// </summary>
        public Task<List<int>> DeleteMailAsync(UserSession user, string[] ids, int type, CancellationToken cancellationToken = default)
        {
            // Select is lazy, so a SoftException for a bad id surfaces only when the adapter
            // enumerates the sequence.
            return m_mailEditAdapter.DeleteMailAsync(user.CreateCommandArguments(), (ids ?? Array.Empty<string>()).Select(ParseId), type, cancellationToken);
        }

        /// <summary>
        /// Удаляет письма от имени пользователя подключения аргументов.
        /// </summary>
        public Task<List<int>> DeleteMailAsync(CommandArguments args, string[] ids, CancellationToken cancellationToken = default)
        {
            // The type is fixed at 0, so this overload only deletes.
            return m_mailEditAdapter.DeleteMailAsync(args, (ids ?? Array.Empty<string>()).Select(ParseId), 0, cancellationToken);
        }

        /// <summary>
        /// Сохраняет файлы формы во временные папки черновиков (Profiles/{база}/{пользователь}/Drafts/{ключ})
        /// и запоминает их в сессии клиента под ключами "{ключ}filepath" и "{ключ}filename"; возвращает
        /// ключи файлов.
        /// </summary>
        public static async Task<object> SaveFilesAsync(UserSession user, string clientId, HttpContext context, ISessionStorage sessionStorage, CancellationToken cancellationToken = default)
        {
            var saved = new List<object>();
            // Each uploaded file gets its own folder named by a fresh GUID in "N" form. Two
            // uploads with the same file name therefore never overwrite each other.
            foreach (var file in context.Request.Form.Files)
            {
                var key = Guid.NewGuid().ToString("N");
                var folder = Path.Combine(PathProvider.UserPhysicalProfiles(user), "Drafts", key);
                Directory.CreateDirectory(folder);
                // Path.GetFileName drops any directory part of the client-supplied name after
                // invalid characters are replaced.
                var name = Path.GetFileName(UtilsFile.ReplaceInvalidCharacters(file.FileName));
                var path = Path.Combine(folder, name);
                await using (var stream = new FileStream(path, FileMode.Create))
                {
                    await file.CopyToAsync(stream, cancellationToken);
                }

                // Both entries are stored only after the file is fully written. The client later
                // refers to the file by the returned key.
                await sessionStorage.PutAsync(clientId, key + "filepath", path);
                await sessionStorage.PutAsync(clientId, key + "filename", name);
                // The reported size is the upload's length, not the size read back from disk.
                saved.Add(new { key, name, size = file.Length });
            }

            return new { success = true, files = saved };
        }

        /// <summary>
        /// Задаёт ремарку полученного письма.
        /// </summary>
        public async Task<object> SaveStatusAsync(UserSession user, string id, string status, CancellationToken cancellationToken = default)
        {
            // A positive count maps to result code 0, and zero or less maps to -1.
            var count = await m_mailEditAdapter.SaveStatusAsync(user.CreateCommandArguments(), ParseId(id), status, cancellationToken);
            return new QueryResult(count > 0 ? 0 : -1);
        }

        /// <summary>
        /// Тело письма dls или, если задано ols, текст его вложения ols как HTML.
        /// </summary>
        public async Task<HtmlResult> GetMailMessageDocAsync(UserSession user, string dls, string ols, CancellationToken cancellationToken = default)
        {
            var args = user.CreateCommandArguments();
            // Without ols the result is the message body; with it, the same dls is read as the
            // mail id of an attachment.
            if (string.IsNullOrEmpty(ols))
            {
                var mail = await m_mailEditAdapter.LoadMailAsync(args, ParseId(dls), cancellationToken);
                // A missing message or attachment yields empty HTML with code -1 rather than an
                // exception.
                return mail == null ? new HtmlResult(string.Empty, -1) : new HtmlResult(mail.Body, 0);
            }

            var attachment = await m_mailEditAdapter.GetAttachmentAsync(args, ParseId(dls), ParseId(ols), cancellationToken);
            // Attachment bytes are decoded as UTF-8 regardless of the file's actual encoding.
            return attachment == null ? new HtmlResult(string.Empty, -1) : new HtmlResult(Encoding.UTF8.GetString(attachment.Item2), 0);
        }

        /// <summary>
        /// Участники переписки: для входящего письма (type "in") — отправитель, иначе — получатели.
        /// </summary>
        public async Task<object> GetSendToFromTextAsync(UserSession user, string id, string type, CancellationToken cancellationToken = default)
        {
            var mail = await m_mailEditAdapter.LoadMailAsync(user.CreateCommandArguments(), ParseId(id), cancellationToken);
            if (mail == null)
            {
                // A missing message gives an empty list instead of an error.
                return new List<MailParticipant>();
            }

            // "in" is matched ignoring case, and any other type, including null, lists the
            // recipients.
            if (string.Equals(type, "in", StringComparison.OrdinalIgnoreCase))
            {
                return new List<MailParticipant> { new MailParticipant { Id = mail.From, Name = mail.FromName } };
            }

            // Names come from slot 1 of each SendTo value, the slot SendMailAsync leaves null for
            // new messages.
            return mail.SendTo.Select(pair => new MailParticipant { Id = pair.Key, Name = pair.Value[1] }).ToList();
        }

        /// <summary>
        /// Turns a string id into an integer, throwing a SoftException that quotes the text for
        /// null or non-numeric input such as "12a".
        /// </summary>
        private static int ParseId(string id)
        {
            if (!int.TryParse(id, out var value))
            {
                throw new SoftException($"#msg#Неверный идентификатор письма: {id}");
            }

            return value;
        }
    }
}
