namespace web_core.Models
{
    /// <summary>
    /// Режим редактирования документа в редакторе: всё разрешено, отчёт обратной связи,
    /// сохранение под новым именем.
    /// </summary>
    public enum ReportEditMode
    {
        AllowAll,
        FeedBack,
        SaveAs
    }
}
