namespace Allabex.Core.DomainObjects.ReportManager.Enums
{
    /// <summary>
    /// Где выполняются задания на печать: в клиенте или в сервисе отчётов (очередь заданий на сервере).
    /// </summary>
    public enum PrintMode
    {
        Client,
        Service
    }
}
