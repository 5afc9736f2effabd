namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// База данных, в которой хранится почта.
    /// </summary>
    public class MailDbInfo
    {
        public string Server { get; set; }

        public string DataBase { get; set; }
    }
}
