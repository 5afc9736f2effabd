/*
 * Filters a document list in memory by simple field conditions and renders those conditions as
 * readable text. LoadOutcomeAsync validates the conditions and loads the whole list through a
 * DocumentListAdapter using the same identifier. It then checks that every condition column exists
 * in the first table and removes the rows that fail the combined test. GetFilterConditionAsync
 * shares the same validation and turns each condition into a line, using column titles from the
 * object's first table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.MacroIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters.MacroAdapters
{
    /// <summary>
    /// Поиск документов: строки списка объекта, удовлетворяющие условиям на поля, и текст условий.
    /// </summary>
    public class GetDocFilterAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Keys are the accepted operations, looked up case-insensitively after trimming; the
        /// values are the words used in the readable condition text.
        /// </summary>
        private static readonly Dictionary<string, string> m_operations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "=", "равно" },
            { "<>", "не равно" },
            { ">", "больше" },
            { ">=", "больше или равно" },
            { "<", "меньше" },
            { "<=", "меньше или равно" },
            { "like", "содержит" }
        };

        private readonly DocumentListAdapter m_listAdapter = new DocumentListAdapter();

        /// <summary>
        /// Строки списка объекта, удовлетворяющие всем (Union "or" — любому) условиям.
        /// </summary>
        /// <exception cref="SoftException">Нет условий, неизвестная операция, поле не найдено в списке.</exception>
        public virtual async Task<DocumentListOutcome> LoadOutcomeAsync(CommandArguments args, GetDocFilterIdentifier identifier, CancellationToken cancellationToken = default)
        {
            // Validation comes first, so malformed conditions fail before any list is loaded.
            var conditions = CheckConditions(identifier);
            var outcome = await m_listAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
            var table = outcome.Data.Tables[0];
            // Any Union value other than "or", in any letter case, combines the conditions with
            // AND.
            var any = string.Equals(identifier.Union, "or", StringComparison.OrdinalIgnoreCase);
            foreach (var condition in conditions)
            {
                if (!table.Columns.Contains(condition.Column))
                {
                    throw new SoftException($"Поле {condition.Column} не найдено в списке {identifier.ObjectCode}.");
                }
            }

            // The rows are copied into a list first, because removing from table.Rows while
            // enumerating it would break the enumeration.
            foreach (var row in table.Rows.Cast<DataRow>().ToList())
            {
                // Select is lazy, so Any stops at the first match and All stops at the first miss.
                var matches = conditions.Select(condition => Matches(row, condition));
                if (!(any ? matches.Any(match => match) : matches.All(match => match)))
                {
                    table.Rows.Remove(row);
                }
            }

            // AcceptChanges marks the remaining rows as unchanged, so the returned table carries
            // no pending edits.
            table.AcceptChanges();
            return outcome;
        }

        /// <summary>
        /// Условия в читаемом виде: «заголовок поля» операция значение; условия после первого начинаются
        /// с «и» или «или».
        /// </summary>
        /// <exception cref="SoftException">Нет условий или неизвестная операция.</exception>
        public virtual async Task<DocFilterConditionOutcome> GetFilterConditionAsync(CommandArguments args, GetDocFilterIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var conditions = CheckConditions(identifier);
            // A blank object code skips the metadata lookup and uses raw column names as titles;
            // an unknown code throws from GetObjectAsync.
            var titles = string.IsNullOrWhiteSpace(identifier.ObjectCode)
                ? new ControlSchemasDictionary()
                : await ReadColumnsAsync(args, (await GetObjectAsync(args, identifier.ObjectCode, cancellationToken)).ObjectCode, 1, cancellationToken);
            var union = string.Equals(identifier.Union, "or", StringComparison.OrdinalIgnoreCase) ? "или" : "и";
            var outcome = new DocFilterConditionOutcome();
            foreach (var condition in conditions)
            {
                var title = titles.Values.FirstOrDefault(schema => string.Equals(schema.ColumnName, condition.Column, StringComparison.OrdinalIgnoreCase))?.Title ?? condition.Column;
                // For example, Column "sum" titled "Сумма" with Operation ">=" and Value "100"
                // gives «Сумма» больше или равно 100. A second condition under Union "or" starts
                // with "или".
                var line = $"«{title}» {m_operations[condition.Operation.Trim()]} {condition.Value}";
                outcome.StrList.Add(outcome.StrList.Count == 0 ? line : union + " " + line);
            }

            return outcome;
        }

        private static List<DocFilterCondition> CheckConditions(GetDocFilterIdentifier identifier)
        {
            // Null conditions and conditions with a blank column are dropped silently; it is an
            // error only if none remain.
            var conditions = identifier?.Conditions?.Where(condition => condition != null && !string.IsNullOrWhiteSpace(condition.Column)).ToList();
            if (conditions == null || conditions.Count == 0)
            {
                throw new SoftException("Не заданы условия поиска документа.");
            }

            // A null operation counts as unknown.
            var unknown = conditions.FirstOrDefault(condition => condition.Operation == null || !m_operations.ContainsKey(condition.Operation.Trim()));
            if (unknown != null)
            {
                throw new SoftException($"Неизвестная операция '{unknown.Operation}' в условии на поле {unknown.Column}.");
            }

            return conditions;
        }

        private static bool Matches(DataRow row, DocFilterCondition condition)
        {
            var value = row[condition.Column];
            var operation = condition.Operation.Trim().ToLowerInvariant();
            // A NULL cell matches only "<>" with a non-empty value; every other operation, like
            // included, is false.
            if (value == DBNull.Value)
            {
                return operation == "<>" && !string.IsNullOrEmpty(condition.Value);
            }

            if (operation == "like")
            {
                // A null Value searches for the empty string, which every non-null cell contains.
                return Convert.ToString(value, CultureInfo.InvariantCulture).IndexOf(condition.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (value is DateOnly dateOnly)
            {
                // DateOnly cells become midnight DateTime values so that they take the date
                // branch.
                value = dateOnly.ToDateTime(TimeOnly.MinValue);
            }

            int comparison;
            // Dates are parsed in ru-RU format. If the value does not parse, the cell falls
            // through to text comparison, because IsNumber rejects DateTime.
            if (value is DateTime date && DateTime.TryParse(condition.Value, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var dateValue))
            {
                comparison = date.CompareTo(dateValue);
            }
            else if (IsNumber(value) && decimal.TryParse((condition.Value ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                // Commas become dots before an invariant parse, so "12,5" compares as 12.5.
                comparison = Convert.ToDecimal(value).CompareTo(number);
            }
            else
            {
                // Text comparison is ordinal and case-insensitive, so as text "10" sorts before
                // "9", and "10" > "9" is false.
                comparison = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), condition.Value, StringComparison.OrdinalIgnoreCase);
            }

            switch (operation)
            {
                case "=":
                    return comparison == 0;
                case "<>":
                    return comparison != 0;
                case ">":
                    return comparison > 0;
                case ">=":
                    return comparison >= 0;
                case "<":
                    return comparison < 0;
                // Only "<=" reaches the default branch, because like returned earlier and
                // CheckConditions admits no other operation.
                default:
                    return comparison <= 0;
            }
        }

        private static bool IsNumber(object value)
        {
            // Types not listed here, such as byte, are compared as text.
            return value is decimal || value is int || value is long || value is short || value is double || value is float;
        }
    }
}
