using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Настройки объекта для пользователя: код настройки — настройка со значением.
    /// </summary>
    public class ObjPropertiesOutcome : IOutcome
    {
        public Dictionary<string, ObjProperty> Items { get; set; } = new Dictionary<string, ObjProperty>();
    }
}
