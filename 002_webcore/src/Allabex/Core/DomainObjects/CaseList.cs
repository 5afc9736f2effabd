using System;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Значение настройки-выбора (CASE): "номер#вариант1#вариант2#...", номер выбранного варианта — с 1.
    /// </summary>
    public class CaseList
    {
        /// <summary>
        /// Номер выбранного варианта (с 1); 0 — не выбран или не число.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Варианты выбора.
        /// </summary>
        public List<string> Values { get; set; } = new List<string>();

        /// <summary>
        /// Разбирает значение настройки; <paramref name="selected"/> — текст выбранного варианта или null.
        /// </summary>
        public static CaseList GetValuesList(string value, out string selected)
        {
            var parts = (value ?? string.Empty).Split('#');
            var list = new CaseList
            {
                Index = int.TryParse(parts[0].Trim(), out var index) ? index : 0,
                Values = parts.Skip(1).ToList()
            };
            selected = list.Index > 0 && list.Index <= list.Values.Count ? list.Values[list.Index - 1] : null;
            return list;
        }
    }
}
