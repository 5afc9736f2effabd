using System.Collections.Generic;
using Allabex.Core.Collections;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор запуска сервисного режима объекта над выбранными записями.
    /// </summary>
    public class ServiceModuleIdentifier : DocumentIdentifier
    {
        /// <summary>
        /// Код режима.
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Столбец ссылки строки списка; null — из настроек объекта.
        /// </summary>
        public string CloseCode { get; set; }

        /// <summary>
        /// Таблица, из строк которой берутся ссылки записей; пусто — берутся значения строк (<see cref="Values"/>).
        /// </summary>
        public string TableLinks { get; set; }

        /// <summary>
        /// Ссылки записей.
        /// </summary>
        public List<string> Links { get; set; }

        /// <summary>
        /// Значения выбранных строк: [уникальный ключ, ссылка] для каждой строки.
        /// </summary>
        public List<string[]> Values { get; set; }

        /// <summary>
        /// Ссылки выбранных записей справочника.
        /// </summary>
        public List<string> DictLinks { get; set; }

        /// <summary>
        /// Параметры режима ("@имя" → значение).
        /// </summary>
        public SerializableStringDictionary ObjectParameters { get; set; }
    }
}
