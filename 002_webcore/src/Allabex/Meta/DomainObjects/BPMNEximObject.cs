using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Задание выгрузки или загрузки маршрутов бизнес-процессов.
    /// </summary>
    public class BPMNEximObject
    {
        /// <summary>
        /// Выгрузка (true) или загрузка.
        /// </summary>
        public bool IsExportXml { get; set; }

        public BPMNExport BPMNExport { get; set; }

        /// <summary>
        /// Код объекта маршрутов.
        /// </summary>
        public string ObjCode { get; set; }

        /// <summary>
        /// Выгружаемые маршруты: [код объекта, идентификатор маршрута, идентификатор выгрузки].
        /// </summary>
        public List<string[]> Links { get; set; }

        /// <summary>
        /// Заголовок объекта.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Путь к файлу выгрузки (один файл) или к папке выгрузки (файл на маршрут).
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Псевдонимы объекта (из его настроек).
        /// </summary>
        public ObjectAliases.ObjectAliases ObjectAliases { get; set; }

        /// <summary>
        /// Выгрузка для веб-клиента: результат содержит ссылки на скачивание.
        /// </summary>
        public bool IsWeb { get; set; }

        /// <summary>
        /// Адрес скачивания файлов выгрузки.
        /// </summary>
        public string PathWeb { get; set; }

        /// <summary>
        /// Сеанс выгрузки (папка файлов).
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Загружаемые файлы.
        /// </summary>
        public string[] Files { get; set; }
    }
}
