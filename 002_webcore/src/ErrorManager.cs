using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace web_core
{
    /// <summary>
    /// Группа ошибки: как клиент показывает её пользователю.
    /// </summary>
    public enum ExceptionGroup
    {
        Default,
        Dialog,
        Notification
    }

    /// <summary>
    /// Ошибка для клиента. <see cref="Id"/> и <see cref="Date"/> записываются в журнал вместе с ней,
    /// по ним ошибка находится в журнале.
    /// </summary>
    public class ErrorInfo
    {
        public ErrorInfo()
        {
        }

        public ErrorInfo(Exception exception)
        {
            Message = exception?.Message;
            ExceptionType = exception?.GetType().Name;
        }

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public DateTime Date { get; set; } = DateTime.Now;

        public string Text { get; set; }

        public string Message { get; set; }

        public string AddInfo { get; set; }

        public string ExceptionType { get; set; }

        public ExceptionGroup Group { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// Записывает ошибки в журнал и готовит их описание для клиента.
    /// </summary>
    public static class ErrorManager
    {
        /// <summary>
        /// Пишет ошибку в журнал с её id и пользователем и возвращает описание для клиента.
        /// </summary>
        public static Task<ErrorInfo> CreateAndLogErrorAsync(Exception exception, ILogger logger, UserSession userSession, string text = "", string addInfo = "", ExceptionGroup group = ExceptionGroup.Default, object data = null)
        {
            var error = new ErrorInfo(exception) { Text = text, AddInfo = addInfo, Group = group, Data = data };
            if (string.IsNullOrEmpty(addInfo))
            {
                // AddInfo — текст протокола ошибки (HTML, FileController.UploadFileFine): без своего он называет id и текст ошибки.
                error.AddInfo = WebUtility.HtmlEncode($"Ошибка {error.Id}: {text} {error.Message}");
            }

            logger?.LogError(exception, "Error {ErrorId} of user {UserName}: {Text} {AddInfo}", error.Id, userSession?.Name, text, addInfo);
            return Task.FromResult(error);
        }

        public static Task LogError(UserSession userSession, Exception exception, ILogger logger, string text)
        {
            return CreateAndLogErrorAsync(exception, logger, userSession, text);
        }

        public static Task LogError(ILogger logger, UserSession userSession, Exception exception, string text)
        {
            return CreateAndLogErrorAsync(exception, logger, userSession, text);
        }
    }
}
