/*
 * One news item: numeric id, date, body text, theme and a MailState from the mail manager domain.
 */
using Allabex.Core.DomainObjects.MailManager;
using System;

namespace web_core
{
    public class LoginNews
    {
        public int id { get; set; }
        public DateTime date { get; set; }

        public string body { get; set; }

        public MailState state { get; set; }

        public string theme { get; set; }

    }
}
