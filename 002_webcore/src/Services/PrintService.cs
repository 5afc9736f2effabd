/*
 * Runs one print job as a long task and sends the final state to the client. PrintTaskRun saves
 * the client ID, a progress handler and the report model in instance fields. It sets the output
 * folder to the user's physical report directory and awaits PrintAsync. It then post-processes the
 * outputs, turning file paths into names and the protocol text into HTML. GetTaskReport stores
 * report books and data tables in session storage and builds the object the client receives.
 * SendInfo delivers the finished LongTaskInfo. SendInfo, GetFiles and GetTaskReport rely on fields
 * set by PrintTaskRun, so one instance serves one job at a time.
 */
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.ReportManager;
using Allabex.Core.DomainObjects.ReportManager.Structures;
using Allabex.Core.Identifiers;
using Allabex.Core.ReportManager.Enumerators;
using Allabex.Core.Utils;
using Allabex.Meta.DomainObjects;
using Allabex.Core.ReportGenerator.Models;
using Allabex.Core.DomainModels.Abstract;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using web_core.Filters;
using web_core.Models;
using web_core.Models.Core;
using web_core.Models.Print;
using static web_core.Models.Print.DevXHelper;
using Allabex.Core.DomainObjects.ReportManager.Enums;
using Allabex.Core.ReportGenerator;
using Microsoft.AspNetCore.SignalR;
using web_core.Services.Long;
using Allabex.Core.Data;

namespace web_core.Services
{
    public class PrintService
    {
    #region Fields

    /// <summary>
    /// Same method name as LongTaskHandler.SIGNALR_METHOD, so one client handler receives both
    /// progress updates and the final result.
    /// </summary>
    public const string SIGNALR_METHOD = "LongTaskInfo";

    /// <summary>
    /// Идентификатор клиента
    /// </summary>
    private string m_clientId;

    /// <summary>
    /// Обработчик длительных задач
    /// </summary>
    private LongTaskHandler m_longTaskHandler;

        private readonly ISessionStorage SessionStorage;
        private readonly IUserSessionStorage UserSessionStorage;
        private readonly ModelProvider<ReportManagerModel> ReportManagerModelProvider;
    /// <summary>
    /// Модель, управляющая генерацией документов и печатью
    /// </summary>
    private ReportManagerModel m_reportManagerModel;

        private readonly ILogger<PrintService> Logger;
        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        public PrintService(ModelProvider<ReportManagerModel> reportManagerModelProvider, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ILogger<PrintService> logger)
        {
            SessionStorage = sessionStorage;
            UserSessionStorage = userSessionStorage;
            Logger = logger;
            ReportManagerModelProvider = reportManagerModelProvider;
        }

        #endregion

        #region Methods

        

        /// <summary>
        /// Асинхронное выполнение печати
        /// </summary>
        /// <param name="clientId">Идентификатор клиента</param>
        public async Task PrintTaskRun(string clientId, PrintServiceParam printServiceParam, LongTaskInfo longTaskInfo, CancellationTokenSource cts)
        {
            m_clientId = clientId;
            m_longTaskHandler = new LongTaskHandler(clientId, longTaskInfo, SessionStorage);

            // Sent through the handler, which picks SignalR or session storage by the same rule
            // that SendInfo uses.
            m_longTaskHandler.Report($"Печать. {printServiceParam.PrintOutcome.TaskArguments.ReportBaseParameters.DocumentName}...");

            var user = await UserSession.GetCurrentUserAsync(m_clientId, UserSessionStorage);
            var userRepGenPhysical = PathProvider.UserRepGenPhysical(user, Logger);
            // The generator writes into the user's physical folder, and GetFiles downloads remote
            // results into that same folder.
            printServiceParam.PrintOutcome.TaskArguments.ReportBaseParameters.OutputDir = userRepGenPhysical;

            printServiceParam.PathLocalBase = userRepGenPhysical;

            // The report model is chosen by the current user's data source.
            m_reportManagerModel = ReportManagerModelProvider.ResolveModel(user.DataSource);

            PrintResultData result = null;

            var cancellationToken = cts.Token;

            try
            {
                result = await m_reportManagerModel.PrintAsync(printServiceParam, m_longTaskHandler, cancellationToken);
                // A cancellation that lands after PrintAsync returns still throws here. The final
                // info is then never sent.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes up to the runner, which logs it. Code below this block does
                // not run.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is stored on the task info, and result stays null. The job
                // therefore ends with Canceled set and ErrorInfo filled.
                longTaskInfo.ErrorInfo = new ErrorInfo(ex);
            }

            if (result != null)
            {
                if (result.OutputParams != null)
                {
                    if (result.OutputParams.ResultFiles != null)
                    {
                        m_longTaskHandler.Report("Получение результатов...");
                        result.OutputParams.ResultFiles = await GetFiles(result.OutputParams.ResultFiles, userRepGenPhysical, cancellationToken);
                    }

                    if (result.OutputParams.ResultFilesForSave != null)
                    {
                        foreach (FileInfoCorrBcorr s in result.OutputParams.ResultFilesForSave)
                        {
                            // Only the file name is kept, so "reports/a.pdf" becomes "a.pdf".
                            s.FileName = Path.GetFileName(s.FileName);
                        }
                    }

                    if (result.OutputParams.ResultProtocol != null)
                    {
                        // Line breaks in the protocol text become <br>, and default header and
                        // footer markup is added.
                        result.OutputParams.HtmlResult = new HtmlResult { HtmlBody = result.OutputParams.ResultProtocol.ToString().Replace(Environment.NewLine, "<br>") };
                        DataHelpers.HtmlReportHelper.AddDefaultHeaderFooter(null, result.OutputParams.HtmlResult);
                    }
                }


                // Completed is set only after the report object is built, so a failure in
                // GetTaskReport leaves it false.
                longTaskInfo.Result = await GetTaskReport(result, printServiceParam);
                longTaskInfo.Completed = true;

            }
            else
            {
                // A null result means either a caught exception or a null return from PrintAsync.
                // Both are reported as Canceled.
                longTaskInfo.Canceled = true;
            }

            await SendInfo(longTaskInfo);
        }

        /// <summary>
        /// Отправка информации о выполнении длительной задачи по печати
        /// </summary>
        private async Task SendInfo(LongTaskInfo longTaskInfo)
        {
            // Uses the same rule as LongTaskHandler: SignalR for a connected client whose task is
            // not polling, otherwise session storage under the task ID.
            var clientProxy = SignalRHub.GetClientProxy(m_clientId);
            if (clientProxy != null && !longTaskInfo.Polling)
            {
                await clientProxy.SendAsync(SIGNALR_METHOD, longTaskInfo);
            }
            else
            {
                await SessionStorage.PutAsync(m_clientId, longTaskInfo.Id, longTaskInfo);
            }
        }

        /// <summary>
        /// Files are processed one at a time and keep their order. Entries starting with "UPLOADS"
        /// are first downloaded into folder, and the downloaded file's name is used. Other entries
        /// are reduced to their file name.
        /// </summary>
        private async Task<List<string>> GetFiles(List<string> files, string folder, CancellationToken cancellationToken)
        {
            var localFiles = new List<string>();
            foreach (var file in files)
            {
                localFiles.Add(file.StartsWith("UPLOADS")
                    ? Path.GetFileName(await m_reportManagerModel.DownloadFileAsync(file, folder, cancellationToken))
                    : Path.GetFileName(file));
            }
            return localFiles;
        }
        /// <summary>
        /// Отчет о выполнении задачи
        /// </summary>
        private async Task<object> GetTaskReport(PrintResultData data, PrintServiceParam printServiceParam)
        {
            // Without both output and input parameters, the PrintResultData is returned unchanged.
            if (data.OutputParams != null && data.InputParams != null)
            {
                var books = new List<ReportSaveResult>();
                    
                if (data.OutputParams.ResultReportBooksSimple?.Count > 0)
                {
                    foreach (var book in data.OutputParams.ResultReportBooksSimple)
                    {
                        var guid = Guid.NewGuid().ToString();
                        // Each book is compressed and stored under a new GUID. The client gets
                        // that GUID, the book's menu and its file name instead of the book itself.
                        await SessionStorage.PutAsync(m_clientId, guid, JsonUtils.SerializeCompress(book));
                        books.Add(new ReportSaveResult(guid, "", DevXHelper.GetClientMenu(book)) {Name = Path.GetFileName(book.RealFileName)});
                    }

                    data.OutputParams.ResultReportBooks = null;
                }

                if (data.OutputParams.Data?.Tables.Count > 0)
                {
                    // Data tables are stored under the task ID string, and only when at least one
                    // table exists.
                    await SessionStorage.PutAsync(m_clientId, data.InputParams.TaskId.ToString(), JsonUtils.SerializeCompress(data.OutputParams.Data));
                }

                // books is null when no book was stored. useData is true only when the request had
                // data items and its print type is Impt.
                return new
                {
                    books = books.Count > 0 ? books : null,
                    data.OutputParams.DataErrorMessage,
                    data.OutputParams.HtmlResult,
                    data.OutputParams.ResultStatus,
                    data.OutputParams.ResultFiles,
                    data.OutputParams.ResultFilesForSave,
                    InputParams = new
                    {
                        data.InputParams.ObjectCode,
                        data.InputParams.IsSavedReport,
                        data.InputParams.IsSavePrim,
                        data.InputParams.Viewer,
                        data.InputParams.SvodReportLink,
                        data.InputParams.VariantLink,
                        data.InputParams.DocumentCode,
                        data.InputParams.SqueryCode,
                        data.InputParams.ReportCode,
                        data.InputParams.VariantName,
                        data.InputParams.FileName,
                        data.InputParams.DocumentName,
                        data.InputParams.TaskId
                    },
                    NastrVariables = data.OutputParams.NastrVariables,
                    ErrorTaskCode = data.OutputParams.ErrorTaskCode,
                    data.State,
                    useData = printServiceParam.Data?.Count > 0 && printServiceParam.PrintType == PrintTypeEnum.Impt

                };
            }

            return data;
        }
        #endregion
    }
}
