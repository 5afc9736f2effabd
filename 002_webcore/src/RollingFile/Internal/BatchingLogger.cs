/*
 * Formats each log entry as one text block and passes it with its timestamp to
 * BatchingLoggerProvider.AddMessage. Scopes come from the provider's ScopeProvider. The provider's
 * IsEnabled flag gates every level alike.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace web_core.RollingFile.Internal {
    public class BatchingLogger : ILogger {
        private readonly BatchingLoggerProvider _provider;
        private readonly string _category;

        public BatchingLogger (BatchingLoggerProvider loggerProvider, string categoryName)
        {
            _provider = loggerProvider;
            _category = categoryName;
        }

        public IDisposable BeginScope<TState> (TState state) => _provider.ScopeProvider?.Push (state);


        /// <summary>
        /// The level is ignored; the provider's single flag decides for all levels.
        /// </summary>
        public bool IsEnabled (LogLevel logLevel) => _provider.IsEnabled;

        public void Log<TState> (DateTimeOffset timestamp, LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled (logLevel)) {
                return;
            }

            var builder = new StringBuilder ();
            // The header is "yyyy-MM-dd HH:mm:ss.fff zzz [Level] category".
            builder.Append (timestamp.ToString ("yyyy-MM-dd HH:mm:ss.fff zzz"));
            builder.Append (" [");
            builder.Append (logLevel.ToString ());
            builder.Append ("] ");
            builder.Append (_category);

            var scopeProvider = _provider.ScopeProvider;

            // With scopes, each one is appended as " => scope" and the header ends with ":" and a
            // newline, so the message starts on the next line; without, it follows ": " on the
            // same line.
            if (scopeProvider != null) {
                scopeProvider.ForEachScope ((scope, stringBuilder) => {
                    stringBuilder.Append (" => ").Append (scope);
                }, builder);

                builder.AppendLine (":");
            }
            else {
                builder.Append (": ");
            }

            builder.AppendLine (formatter (state, exception));

            // The full exception text, including its stack trace, goes on lines after the message.
            if (exception != null) {
                builder.AppendLine (exception.ToString ());
            }

            _provider.AddMessage (timestamp, builder.ToString ());
        }

        public void Log<TState> (LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {

        }
    }
}
