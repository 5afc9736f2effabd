using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Ссылки (записи справочника), которые хранит настройка-ссылка пользователя.
    /// </summary>
    public class ReferLinks
    {
        public string ObjCode { get; set; }

        public string PropCode { get; set; }

        /// <summary>
        /// Пользователь, чьи ссылки возвращены (0 — системные).
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Справочник ссылок.
        /// </summary>
        public string DictCode { get; set; }

        public List<string> Links { get; set; } = new List<string>();
    }
}
