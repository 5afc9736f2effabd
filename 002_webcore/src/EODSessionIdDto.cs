/*
 * Wraps a single Guid SessionID so it binds as an object.
 */
using System;

namespace web_core
{
    public class EODSessionIdDto
    {
        public Guid SessionID { get; set; }
    }
}
