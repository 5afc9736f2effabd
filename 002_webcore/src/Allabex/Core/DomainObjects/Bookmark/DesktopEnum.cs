namespace Allabex.Core.DomainObjects.Bookmark
{
    /// <summary>
    /// Операция над рабочими столами (DesktopOperationAsync адаптеров рабочих столов).
    /// </summary>
    public enum DesktopEnum
    {
        /// <summary>Сохранить рабочий стол целиком: свойства, фон и виджеты.</summary>
        Workspace,
        /// <summary>Записать рабочий стол в таблицы: новый (Link "-1") или поверх существующего.</summary>
        Save2Table,
        /// <summary>Выгрузить рабочие столы.</summary>
        Export,
        /// <summary>Переименовать.</summary>
        Rename,
        /// <summary>Пользователи, которым открыт рабочий стол.</summary>
        GetUsers,
        /// <summary>Открыть рабочий стол пользователям.</summary>
        SetUsers,
        /// <summary>Открыть рабочий стол всем пользователям.</summary>
        ResetUsers,
        /// <summary>Назначить владельца.</summary>
        SetOwner,
        /// <summary>Удалить.</summary>
        Delete
    }
}
