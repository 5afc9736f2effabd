using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers.EditDoc
{
    /// <summary>
    /// Что сохранить из формы редактирования документа: поля записи и строки её подчинённой таблицы.
    /// </summary>
    public class DocumentSaveIdentifier
    {
        /// <summary>Код объекта.</summary>
        public string ObjectCode { get; set; }

        /// <summary>Ссылка на запись; пусто — новая.</summary>
        public string Link { get; set; }

        /// <summary>Поля записи: имя — значение.</summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        /// <summary>Строки подчинённой таблицы (поле — значение), заменяют прежние.</summary>
        public List<Dictionary<string, string>> Rows { get; set; } = new List<Dictionary<string, string>>();
    }
}
