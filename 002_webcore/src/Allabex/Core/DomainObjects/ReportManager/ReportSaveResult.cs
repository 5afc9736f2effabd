namespace Allabex.Core.DomainObjects.ReportManager
{
    /// <summary>
    /// Книга отчёта, отданная клиенту: ключ, под которым книга лежит в хранилище сессии, сообщение,
    /// меню действий клиента и имя файла.
    /// </summary>
    public class ReportSaveResult
    {
        public ReportSaveResult(string key, string message, object menu)
        {
            Key = key;
            Message = message;
            Menu = menu;
        }

        public string Key { get; set; }

        public string Message { get; set; }

        public object Menu { get; set; }

        public string Name { get; set; }
    }
}
