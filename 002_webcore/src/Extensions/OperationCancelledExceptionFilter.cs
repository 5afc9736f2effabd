/*
 * Turns an OperationCanceledException from an MVC action, including derived types such as
 * TaskCanceledException, into a logged 400 response. Any other exception is left unhandled for
 * later filters and middleware.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace web_core.Extensions
{
    public class OperationCancelledExceptionFilter : ExceptionFilterAttribute
    {
        private readonly ILogger _logger;

        public OperationCancelledExceptionFilter(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<OperationCancelledExceptionFilter>();
        }

        public override void OnException(ExceptionContext context)
        {
            if (context.Exception is System.OperationCanceledException)
            {
                _logger.LogInformation("Request was cancelled");
                // Marking it handled stops MVC from rethrowing, and Result becomes the response.
                context.ExceptionHandled = true;
                context.Result = new StatusCodeResult(400);
            }
        }
    }
}
