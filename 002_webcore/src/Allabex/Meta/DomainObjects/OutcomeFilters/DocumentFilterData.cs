using Allabex.Core.Collections;

namespace Allabex.Meta.DomainObjects.OutcomeFilters
{
    /// <summary>
    /// Условия загрузки объекта: код документа и, если задана, своя процедура (функция) загрузки
    /// с входными и выходными параметрами.
    /// </summary>
    public class DocumentFilterData
    {
        /// <summary>
        /// Код документа.
        /// </summary>
        public string DocCode { get; set; }

        /// <summary>
        /// Имя процедуры загрузки (dbo.имя) вместо процедуры объекта.
        /// </summary>
        public string SPName { get; set; }

        /// <summary>
        /// Входные параметры процедуры.
        /// </summary>
        public SerializableStringDictionary SPInputParams { get; set; }

        /// <summary>
        /// Выходные параметры процедуры.
        /// </summary>
        public SerializableStringDictionary SPOutputParams { get; set; }

        /// <summary>
        /// Число курсоров, которые возвращает процедура.
        /// </summary>
        public int RefCursors { get; set; }

        /// <summary>
        /// Режим своего запроса (код сервисного режима документа).
        /// </summary>
        public string CustomQueryMode { get; set; }

        /// <summary>
        /// Режим открытия документа для редактирования ("copy" — копия, иначе режим просмотра или редактирования).
        /// </summary>
        public string CMode { get; set; }

        /// <summary>
        /// Не проверять права доступа при загрузке (просмотр).
        /// </summary>
        public bool NoCheckAccess { get; set; }
    }
}
