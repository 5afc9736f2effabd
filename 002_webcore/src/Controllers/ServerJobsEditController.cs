/*
 * Backs the editor for server jobs through the injected ServerJobEditAdapter: load an edit
 * structure, check a command, then save. Every action first requires the session user to be a
 * system administrator. LoadOutcome and CheckCommand catch any exception, including that access
 * denial, and return a SaveResult built from true and the message. Save has no such wrapper, so
 * its denial is thrown to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Errors;
using Allabex.Core;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.EditDoc;
using Allabex.Meta.Service;
using Microsoft.AspNetCore.Http;
using DA = Allabex.Core.DomainObjects.Adapters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using web_core.Models;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Microsoft.AspNetCore.SignalR;
using Allabex.DXCellConvert;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace web_core.Controllers
{
    public class ServerJobsEditController : BaseController<ServerJobsEditController, ServerJobEditAdapter>
    {
        public ServerJobsEditController(ServerJobEditAdapter outcomeAdapter, ILogger<BaseController<ServerJobsEditController, ServerJobEditAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        /// <summary>
        /// Загрузка структуры редактирования объекта
        /// </summary>
        /// <param name="identifier">Запрашиваемый объект</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Реализация абстрактного класса ConvertedDocumentEditResult</returns>
        public async Task<object> LoadOutcome(DocumentEditIdentifier identifier, CancellationToken cancellationToken)
        {
            try
            {
                if (!UserSession.ConnectionSettings.UserIsSysAdmin) throw new Exception("Доступ запрещен");

                // A null identifier is replaced by a default one so the adapter always receives an
                // object. The identifier actually used is echoed back beside the adapter result,
                // res.
                if (identifier == null) identifier = new DocumentEditIdentifier();
                return new { identifier, res = await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken) };
            }
            catch (Exception e)
            {
                // Failures become an ordinary return value, so the client has to inspect the
                // result shape instead of relying on an HTTP error status.
                return new SaveResult(true, e.Message);
            }



        }

        /// <summary>
        /// Функция проверки возможности выполнения команды на сервере
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<object> CheckCommand(string command, CancellationToken cancellationToken)
        {
            try
            {
                if (!UserSession.ConnectionSettings.UserIsSysAdmin) throw new Exception("Доступ запрещен");
                // A null or empty command is answered without calling the adapter, in the same
                // SaveResult form that a caught failure produces.
                if (string.IsNullOrEmpty(command)) return new SaveResult(true, "Отсутствует команда");
                var args = CreateCommandArguments();
                return await OutcomeAdapter.CheckCommandAsync(args, command, cancellationToken);
            }
            catch (Exception e)
            {
                return new SaveResult(true, e.Message);
            }
        }

        /// <summary>
        /// Сохранение данных объекта на сервере
        /// </summary>
        /// <param name="documentSaveIdentifier"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<object> Save(DocumentSaveIdentifier documentSaveIdentifier, CancellationToken cancellationToken)
        {
            // This check sits outside any try block, so the exception leaves the action instead of
            // being wrapped as in LoadOutcome and CheckCommand.
            if (!UserSession.ConnectionSettings.UserIsSysAdmin) throw new Exception("Доступ запрещен");

            if (documentSaveIdentifier == null) return new Exception("Отсутствуют параметры сохранения");

            // The arguments carry no extra values; the data to save reaches the adapter only
            // through documentSaveIdentifier.
            var args = CreateCommandArguments();
            return await OutcomeAdapter.SaveAsync(args, documentSaveIdentifier, cancellationToken);

        }
    }
}
