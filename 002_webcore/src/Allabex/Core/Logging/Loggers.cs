using System;
using Serilog;
using Serilog.Core;

namespace Allabex.Core.Logging
{
    /// <summary>
    /// The platform's named logs. Each one writes to the program's Serilog log
    /// (<see cref="Log.Logger"/>), tagged with its name as the source context.
    /// </summary>
    public static class Loggers
    {
        /// <summary>
        /// The main log of the program.
        /// </summary>
        public static NamedLogger Main { get; } = new NamedLogger("Main");

        /// <summary>
        /// A log with a name, writing plain text messages to the program's Serilog log.
        /// </summary>
        public sealed class NamedLogger
        {
            /// <summary>
            /// The template that writes a message as literal text, so braces in it are kept as they are.
            /// </summary>
            private const string MESSAGE_TEMPLATE = "{Message:l}";

            /// <summary>
            /// The name of the log, written as the source context.
            /// </summary>
            private readonly string m_name;

            /// <summary>
            /// Creates a log with the given name.
            /// </summary>
            /// <param name="name">The name of the log.</param>
            public NamedLogger(string name)
            {
                m_name = name;
            }

            /// <summary>
            /// Writes a debug message.
            /// </summary>
            /// <param name="message">The message text.</param>
            public void Debug(string message)
            {
                GetLogger().Debug(MESSAGE_TEMPLATE, message);
            }

            /// <summary>
            /// Writes an information message.
            /// </summary>
            /// <param name="message">The message text.</param>
            public void Info(string message)
            {
                GetLogger().Information(MESSAGE_TEMPLATE, message);
            }

            /// <summary>
            /// Writes an error message with the exception that caused it.
            /// </summary>
            /// <param name="message">The message text.</param>
            /// <param name="exception">The exception, written with its stack trace.</param>
            public void Error(string message, Exception exception)
            {
                GetLogger().Error(exception, MESSAGE_TEMPLATE, message);
            }

            /// <summary>
            /// Takes the program's log as it is now, since the program sets <see cref="Log.Logger"/> at its start.
            /// </summary>
            private ILogger GetLogger()
            {
                return Log.Logger.ForContext(Constants.SourceContextPropertyName, m_name);
            }
        }
    }
}
