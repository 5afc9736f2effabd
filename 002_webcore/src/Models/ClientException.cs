/*
 * Defines the exception for invalid actions coming from the client UI; deriving from
 * ExternalException lets it carry an error code as well as a message.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace web_core.Models
{
    /// <summary>
    /// Класс ошибок в некорректных действиях клиента (из UI)
    /// </summary>
    [Serializable]
    public class ClientException : ExternalException
    {
        /// <summary>
        /// Every constructor is protected, so instances come only from derived types; the
        /// serialization constructor passes stored data to the base class.
        /// </summary>
        protected ClientException()
        {
        }

        protected ClientException(string message) : base(message)
        {
        }

        protected ClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ClientException(string message, int errorCode) : base(message, errorCode)
        {
        }

        protected ClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }
}
