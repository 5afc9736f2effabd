using System;

namespace web_core.RollingFile.Internal {
    /// <summary>
    /// A log message.
    /// </summary>
    public struct LogMessage {
        /// <summary>
        /// The timestamp of the message.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// The log message.
        /// </summary>
        public string Message { get; set; }
    }
}
