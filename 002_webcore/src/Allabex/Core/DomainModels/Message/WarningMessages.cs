using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allabex.Core.DomainModels.Message
{
    /// <summary>
    /// Уведомление страницы входа из файла уведомлений (WarningMessageFile) со сроком показа.
    /// </summary>
    public class WarningMessages
    {
        /// <summary>
        /// Начало показа; null — без ограничения.
        /// </summary>
        public DateTime? dateBegin { get; set; }

        /// <summary>
        /// Конец показа; null — без ограничения.
        /// </summary>
        public DateTime? dateEnd { get; set; }

        /// <summary>
        /// Остальные поля уведомления, передаются клиенту как прочитаны.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
