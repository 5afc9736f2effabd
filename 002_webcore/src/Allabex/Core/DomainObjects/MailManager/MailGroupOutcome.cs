using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Почтовый ящик участника: входящие и исходящие письма.
    /// </summary>
    public class MailGroupOutcome
    {
        public List<MailData> Messages { get; set; } = new List<MailData>();
    }
}
