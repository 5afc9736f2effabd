/*
 * Turns a client-side condition into a System.Data DataColumn expression and evaluates it to 1 or
 * 0. ParseConditionEx merges field values from the document and from the extra data into one map,
 * replaces each [name] with a literal built by Literal, rewrites C-style operators, then hands the
 * text to DataTable.Compute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Allabex.Core.DomainModels.Storage;

namespace Allabex.Meta.DomainObjects.Scripting
{
    /// <summary>
    /// Вычисление логических условий клиента ("[amount] &gt; 100 and [state] = 'Новый'").
    /// </summary>
    public static class LogicalAnalyzer
    {
        /// <summary>
        /// Captures the text between square brackets. A name cannot contain ']' and is trimmed
        /// afterwards, so [ amount ] finds amount.
        /// </summary>
        private static readonly Regex m_field = new Regex(@"\[([^\]]+)\]", RegexOptions.Compiled);

        /// <summary>
        /// Вычисляет условие: поля [имя] берутся из значений документа <paramref name="info"/> или из
        /// <paramref name="data"/> (строка или словарь), операции — как в выражениях DataColumn
        /// (=, &lt;&gt;, &gt;, AND, OR, NOT, LIKE, IN), а также ==, !=, &amp;&amp;, ||.
        /// </summary>
        /// <returns>1 — условие истинно, 0 — ложно.</returns>
        /// <exception cref="ArgumentException">Поле условия не найдено.</exception>
        /// <exception cref="EvaluateException">Условие не разбирается.</exception>
        public static object ParseConditionEx(string condition, DocumentOutcomeInfo info, object data)
        {
            // Keys ignore case, and later sources win: a row column or dictionary entry overrides
            // a document value of the same name.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (info?.Values != null)
            {
                foreach (var pair in info.Values)
                {
                    values[pair.Key] = pair.Value;
                }
            }

            if (data is DataRow row)
            {
                foreach (DataColumn column in row.Table.Columns)
                {
                    values[column.ColumnName] = row[column];
                }
            }
            else if (data is IDictionary<string, object> dictionary)
            {
                foreach (var pair in dictionary)
                {
                    values[pair.Key] = pair.Value;
                }
            }

            var expression = m_field.Replace(condition, match =>
            {
                var name = match.Groups[1].Value.Trim();
                // A missing field throws before anything is computed, while a present field
                // holding null or DBNull becomes NULL.
                if (!values.TryGetValue(name, out var value))
                {
                    throw new ArgumentException($"Поле {name} условия не найдено.");
                }

                return Literal(value);
            });
            // This runs after substitution, so [sum] == 5 && [ok], with sum 5 and ok true, becomes
            // 5 = 5  AND  TRUE.
            expression = expression.Replace("==", "=").Replace("!=", "<>").Replace("&&", " AND ").Replace("||", " OR ");

            var result = new DataTable { Locale = CultureInfo.InvariantCulture }.Compute(expression, null);
            // A boolean result maps to 1 or 0. Any other result is read as a number and gives 1
            // when non-zero, so a condition of just [qty] with qty 3 gives 1.
            return result is bool flag ? (flag ? 1 : 0) : Convert.ToInt32(Convert.ToDecimal(result, CultureInfo.InvariantCulture) != 0);
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case bool flag:
                    return flag ? "TRUE" : "FALSE";
                case DateTime date:
                    return "#" + date.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
                case DateOnly dateOnly:
                    return "#" + dateOnly.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";
                // Only these six numeric types are written bare. Byte, uint and any other type
                // fall to the default branch and become quoted text.
                case IConvertible convertible when value is decimal || value is double || value is float || value is int || value is long || value is short:
                    return convertible.ToString(CultureInfo.InvariantCulture);
                default:
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }
    }
}
