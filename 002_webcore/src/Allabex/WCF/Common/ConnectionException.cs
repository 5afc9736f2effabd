using System;

namespace Allabex.WCF.Common
{
    /// <summary>
    /// The client has no open connection (or no response handler) to send a message to.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException()
            : base("Нет соединения с клиентом")
        {
        }
    }
}
