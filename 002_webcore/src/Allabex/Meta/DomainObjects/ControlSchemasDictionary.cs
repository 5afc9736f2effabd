using System.Collections.Generic;
using Allabex.Core.Collections;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Схемы столбцов объекта по имени столбца.
    /// </summary>
    public class ControlSchemasDictionary : SerializableDictionary<string, ControlSchema2>
    {
        /// <summary>
        /// Добавляет схемы; схема с уже имеющимся именем заменяет прежнюю.
        /// </summary>
        public void AddRange(IDictionary<string, ControlSchema2> schemas)
        {
            foreach (var pair in schemas)
            {
                this[pair.Key] = pair.Value;
            }
        }
    }
}
