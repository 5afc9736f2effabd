/*
 * Progress snapshot: a percentage, a message, an untyped result object, plus a session Guid and
 * client id string.
 */
using System;

namespace web_core
{
    public class EODTaskProgressState
    {
        public int ProgressPercentage { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }

        public Guid SessionID { get; set; }

        public string EODClientID { get; set; }
    }
}
