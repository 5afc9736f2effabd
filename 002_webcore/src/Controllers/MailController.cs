using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Chips.CacheManager;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters.MainMenu;
using Allabex.Core.DomainObjects.Adapters.MailManager;
using Allabex.Core.DomainObjects.MainMenu.Args;
using Allabex.Core.DomainObjects.MainMenu.Data;
using Allabex.Core.DomainObjects.MainMenu.Model;
using Allabex.Core.DomainObjects.MainMenu.ViewModel;
using Allabex.Core.DomainObjects.MainMenu.ViewModel.Filter;
using Allabex.Core.DomainObjects.MainMenu.ViewModel.Rows;
using Allabex.Core.Exceptions;
using Allabex.Core.Helpers;
using Allabex.Core.Security;
using Allabex.Core.Streaming;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using web_core.Helpers;
using web_core.Models;
using IHostingEnvironment = Microsoft.AspNetCore.Hosting.IHostingEnvironment;
using MailManager = Allabex.Core.DomainObjects.MailManager;

namespace web_core.Controllers
{
    /// <summary>
    /// Internal mail actions. Each call works on the current user session and its client id.
    /// </summary>
    public class MailController : BaseController<MailController>
    {
        #region Constructors
        public MailController(ILogger<MailController> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
            m_sessionStorage = sessionStorage;
        }

        #endregion

        #region Fields and Properties

        private readonly ISessionStorage m_sessionStorage;
        #endregion

        #region Functions

        /// <summary>
        /// Возвращает готовый менеджер почты
        /// </summary>
        /// <returns></returns>
        private MailManager GetMailManager()
        {
            var mailListAdapter = GetAdapter<MailListAdapter>();
            var mailEditAdapter = GetAdapter<MailEditAdapter>();
            return new MailManager(mailListAdapter, mailEditAdapter, m_sessionStorage);
        }

        /// <summary>
        /// Возвращает состояние ящиков
        /// </summary>
        /// <param name="stamp"></param>
        /// <param name="hash"></param>
        /// <param name="first">первая загрузка</param>
        /// <param name="cancellationToken"></param>
        public async Task<object> GetMails(long stamp, string hash, bool first, CancellationToken cancellationToken)
        {
            // The first load clears the cached incoming mail so the full list is rebuilt.
            if (first)
            {
                MailManager.ClearIncomes(UserSession);
            }

            var mailBox = new MailManager(m_sessionStorage);
            await mailBox.LoadDataAsync(UserSession, ClientId, GetAdapter<MailGroupAdapter>(), stamp, cancellationToken);
            // The client sends the MD5 of the content it already holds. When the hashes match, an
            // empty Content is sent so the payload is not resent. The hash is lowercase hex
            // without dashes, for example "d41d8cd9...".
            string content = JsonConvert.SerializeObject(mailBox) ?? "";

            byte[] hashmd5 = CryptoManager.ComputeMD5Hash(content);
            string encoded = BitConverter.ToString(hashmd5).Replace("-", string.Empty).ToLower();
            return new
            {
                Success = true,
                StampCurrent = stamp,
                Content = Pack(encoded.Equals(hash) ? "" : content)
            };
        }

        /// <summary>
        /// Возвращает содержимое сообщения почты
        /// </summary>
        /// <param name="id">Идентификатор сообщения</param>
        /// <param name="cancellationToken"></param>
        public async Task<object> GetMailData(string id, CancellationToken cancellationToken)
        {
            return await GetMailManager().GetMailDataAsync(UserSession, ClientId, id, false, cancellationToken);
        }

        /// <summary>
        /// Старый вариант функции  /MainMenu/DocumentUpload?operation=MailSelected, для вызова через полноценный Контроллер
        /// </summary>
        /// <param name="id"></param>
        /// <param name="read"></param>
        /// <param name="upload"></param>
        /// <param name="cancellationToken"></param>
        public async Task<object> MailSelected(string id, string read, bool upload, CancellationToken cancellationToken)
        {
            return await GetMailManager().MailSelectedAsync(UserSession, ClientId, id, read, upload, cancellationToken);
        }

        /// <summary>
        /// Подтверждение письма
        /// </summary>
        /// <param name="links"></param>
        /// <param name="cancellationToken"></param>
        public async Task ConfirmMail(List<int> links, CancellationToken cancellationToken)
        {
            await GetMailManager().ReadMailAsync(UserSession, links, cancellationToken);
        }

        /// <summary>
        /// Возвращает файл вложения
        /// </summary>
        /// <param name="mailId">Идентификатор сообщения, в котором включен файл вложения</param>
        /// <param name="attachId">Идентификатор файла вложения</param>
        /// <param name="cancellationToken"></param>
        public async Task<IActionResult> GetAttach(int mailId, int attachId, CancellationToken cancellationToken)
        {
            var fileInfo = await GetMailManager().GetAttachAsync(UserSession, mailId, attachId, cancellationToken);
            if (fileInfo != null) return PhysicalFile(fileInfo.FullName, "application/octet-stream", fileInfo.Name);
            return NotFound();
        }
        #region ZIP получение

        /// <summary>
        /// Zips the attachment folder of mail id into the same incoming folder. The archive is
        /// deleted after transfer. If the folder is missing, the result is 404.
        /// </summary>
        public async Task<IActionResult> GetAllFiles(int id)
        {
            var currentMainIncomesDirectory = PathProvider.IncomesFilesPathPhis(UserSession, $"{id}");
            if (Directory.Exists(currentMainIncomesDirectory))
            {
                string fileName = $"AttachFiles_{id}.zip";
                var fullPath = PathProvider.IncomesFilesPathPhis(UserSession, fileName);
                await Task.Run(() =>
                {
                    ZipBuiltinArchiver zipArchiver = new ZipBuiltinArchiver();
                    zipArchiver.PackDir(currentMainIncomesDirectory, fullPath, false, false);
                });
                // DeleteFileAfterTransfer removes the generated zip once it has been sent, so
                // repeated calls rebuild it.
                return new FileActionResult(fullPath, Logger) { DeleteFileAfterTransfer = true };
            }
            return NotFound();
        }



        #endregion
        /// <summary>
        /// Возвращает готовое письмо
        /// </summary>
        /// <param name="id">Идентификатор сообщения</param>
        /// <param name="theme"></param>
        /// <param name="body"></param>
        /// <param name="state"></param>
        /// <param name="ids">Reply - Идентификатор письма на который отправляется ответ</param>
        /// <param name="fns">Forward - Идентификатор вложений из письма на который отправляется ответ</param>
        /// <param name="fpp">Forward - Постфикс именованного каталога c файлами вложений из письма на который отправляется ответ</param>
        /// <param name="reldocs">Associations - Объединения, которые нужно учитывать (перечень информации о связанных документах)</param>
        /// <param name="sendToUids">список uid участников СЭД</param>
        /// <param name="sendToNames">список участников СЭД через запятую</param>
        /// <param name="files">Список имен файлов вложений</param>
        /// <param name="isDraft">Признак черновика</param>
        /// <param name="signInfo">Информация для подписания сообщения</param>
        /// <param name="cancellationToken"></param>
        public async Task<ActionResult> SendMail(string id, string theme, string body, string state, string ids, string fns, string fpp, MailManager.MailRelatedDocumentInfo[] reldocs, int[] sendToUids, string sendToNames, string[] files, bool isDraft = false, MailManager.MailSignInfo signInfo = null, CancellationToken cancellationToken = default)
        {
            UserSession user = UserSession;
            List<string> newFiles = new List<string>();

            // Names without an extension are upload keys whose stored path is looked up in session
            // storage. Names with an extension are reduced to a sanitized bare file name. If
            // nothing resolves, the original list is kept.
            foreach (var f in files)
            {
                if (!Path.HasExtension(f))
                {
                    if (await m_sessionStorage.GetAsync(ClientId, $"{f}filepath") is string p && !string.IsNullOrEmpty(p))
                    {
                        newFiles.Add(p);
                    }
                }
                else
                {
                    newFiles.Add(Path.GetFileName(UtilsFile.ReplaceInvalidCharacters(f)));
                }
            }
            if (newFiles.Count > 0)
            {
                files = newFiles.ToArray();
            }
            // The body arrives Base64-encoded UTF-8. Malformed Base64 throws a FormatException
            // here.
            string bodyString = Encoding.UTF8.GetString(Convert.FromBase64String(body));

            var sendedMail = await GetMailManager().SendMailAsync(user, id, theme, bodyString, state, files, reldocs, sendToUids, sendToNames, isDraft, signInfo, cancellationToken);
            return Json(sendedMail);
        }

        /// <summary>
        /// Удаляет письмо
        /// </summary>
        /// <param name="ids">Идентификатор удалемого/перемещаемого письма</param>
        /// <param name="type">Тип операции (0 - удалить, 1 - в папку, 2 - из папки)</param>
        /// <param name="cancellationToken"></param>
        public async Task<List<int>> DeleteMail(string[] ids, int type, CancellationToken cancellationToken)
        {
            return await GetMailManager().DeleteMailAsync(UserSession, ids, type, cancellationToken);
        }

        /// <summary>
        /// Сохраняет вложения временного черновика, пришедшие с формы HTML
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task<object> SaveFiles(CancellationToken cancellationToken)
        {
            return await MailManager.SaveFilesAsync(UserSession, ClientId, HttpContext, m_sessionStorage, cancellationToken);
        }

        /// <summary>
        /// Изменяет ремарку письма (Перемещает)
        /// </summary>
        /// <param name="id">Идентификатор сообщения</param>
        /// <param name="status">Ремарка</param>
        /// <param name="cancellationToken"></param>
        public async Task<object> SaveStatus(string id, string status, CancellationToken cancellationToken)
        {
            return await GetMailManager().SaveStatusAsync(UserSession, id, status, cancellationToken);
        }

        /// <summary>
        /// Возвращает тело письма
        /// </summary>
        /// <param name="dls">Идентификатор сообщения (Data Link String) содержащего в теле письма вложение</param>
        /// <param name="ols">Идентификатор вложения (Object Link String ) содержащего в теле письма вложение</param>
        /// <param name="cancellationToken"></param>
        public async Task<HtmlResult> GetMailMessageDoc(string dls, string ols, CancellationToken cancellationToken)
        {
            return await GetMailManager().GetMailMessageDocAsync(UserSession, dls, ols, cancellationToken);
        }

        /// <summary>
        /// Возвращает список участников СЭД для указанной переписки
        /// </summary>
        /// <param name="id">id письма</param>
        /// <param name="type">входящее или исходящее письмо</param>
        /// <param name="cancellationToken"></param>
        public async Task<object> GetSendToFromText(string id, string type, CancellationToken cancellationToken)
        {
            return await GetMailManager().GetSendToFromTextAsync(UserSession, id, type, cancellationToken);
        }

        /// <summary>
        /// Финальный редактор регистрации -> Доп. функция для Sayt
        /// Подгрузка данных для получателя СЭД
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="cancellationToken"></param>
        public async Task<object> LoadSendToFilter(int? uid = null, CancellationToken cancellationToken = default)
        {
            return await GetAdapter<BaseMailAdapter>().LoadSendToFilterAsync(CreateCommandArguments(uid), cancellationToken);
        }

        [HttpPost]
        public async Task<ActionResult> UploadFile(
                            string qqfilename,
                            int qqtotalfilesize,
                            int qqpartindex,
                            int qqtotalparts,
                            int qqchunksize,
                            int qqpartbyteoffset,
                            string qquuid,
                            string checksum)
        {
            try
            {
                var context = HttpContext;
                var files = context.Request.Form.Files;
                var file = files["qqfile"];
                if (file == null) return Json(new { success=false, error="Неопознанная ошибка", preventRetry=true });
                var fileStream = file.OpenReadStream();

                if (fileStream == null) return Json(new { success=false, error="Отсутствует поток", preventRetry=true });

                // The "upload_" prefix and the sanitized bare name keep each chunked upload in the
                // user's incoming folder, so path parts in the client name cannot escape it.
                var uploadName = $"upload_{Path.GetFileName(UtilsFile.ReplaceInvalidCharacters(qqfilename))}";

                var phisicalPath = PathProvider.IncomesFilesPathPhis(UserSession, uploadName);

                FileMode mode = FileMode.Append;
                // Part 0 truncates any earlier file with the same name. Later parts are appended,
                // so chunks must arrive in order and only once. The offset and checksum are not
                // used.
                if (qqpartindex == 0)
                {
                    if (System.IO.File.Exists(phisicalPath)) System.IO.File.Delete(phisicalPath);
                    mode = FileMode.Create;
                }
                using (var s = new FileStream(phisicalPath, mode))
                {
                    var nextBytes = fileStream.ReadFully();
                    s.Write(nextBytes, 0, nextBytes.Length);
                }
                // Only the last part returns uploadName. Earlier parts report bigFile so the
                // client goes on sending.
                if (qqpartindex == qqtotalparts - 1)
                {
                    try
                    {
                        return Json(new
                        {
                            success = true,
                            uploadName,
                        });
                    }
                    catch (Exception ex)
                    {
                        return Json(new
                        {
                            success = false,
                            error = ex.Message,
                            preventRetry = true
                        });
                    }
                }
                return Json(new { success = true, bigFile = true });
            }
            catch (Exception ex)
            {
               var errorId = await CreateAndLogError(ex, "Ошибка выполнения операции", "");
               return Json(new { success = false, bigFile = true, errorInfo = errorId});
            }
        }
        #endregion
    }

}
