using System.Collections.Generic;
using Allabex.Core.Collections;
using Allabex.Meta.DomainObjects.OutcomeFilters;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор списка объекта: ссылки или параметры, по которым отбираются строки.
    /// </summary>
    public class DocumentListIdentifier : DocumentIdentifier
    {
        public DocumentListIdentifier()
        {
            FilterData = new DocumentListFilterData();
        }

        public DocumentListIdentifier(string objectCode)
            : this()
        {
            ObjectCode = objectCode;
        }

        /// <summary>
        /// Ссылки строк, которыми ограничен список; null — без ограничения.
        /// </summary>
        public List<string> Links { get; set; }

        /// <summary>
        /// Параметры объекта ("@имя" → значение), которые получает процедура списка.
        /// </summary>
        public SerializableStringDictionary ObjectParameters { get; set; }

        /// <summary>
        /// Ссылка варианта (узла навигатора), по которому строится список.
        /// </summary>
        public object LinkVar { get; set; }

        /// <summary>
        /// Ключ сетки на клиенте.
        /// </summary>
        public string GridKey { get; set; }

        /// <summary>
        /// Загружать строки с сервера, а не из кэша.
        /// </summary>
        public bool LoadDataFromServer { get; set; }

        /// <summary>
        /// Наборы значений, по которым отбираются строки.
        /// </summary>
        public List<string[]> Values { get; set; }

        /// <summary>
        /// Добавляет (заменяет) параметр объекта.
        /// </summary>
        public void AddObjectParameter(string name, object value)
        {
            ObjectParameters ??= new SerializableStringDictionary();
            ObjectParameters[name] = value;
        }
    }
}
