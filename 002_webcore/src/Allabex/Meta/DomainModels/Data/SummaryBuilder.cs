using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Allabex.Core.DomainObjects;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects;

namespace Allabex.Meta.DomainModels.Data
{
    /// <summary>
    /// Итоги (суммы по группам) по строкам кэшированного списка.
    /// </summary>
    public static class SummaryBuilder
    {
        /// <summary>
        /// Приставка имён столбцов сумм в итогах.
        /// </summary>
        public static string PREFIX_COL_SUM = "sum_";

        /// <summary>
        /// Столбец числа строк списка, вошедших в строку итогов.
        /// </summary>
        public const string COUNT_COLUMN = "rows_count";

        /// <summary>
        /// Столбец вида строки итогов: group — группа по всем полям, subtotal — промежуточный итог, total — общий итог.
        /// </summary>
        public const string TYPE_COLUMN = "row_type";

        /// <summary>
        /// Строит итоги по строкам <paramref name="outcome"/> (первая таблица): группы по полям
        /// <paramref name="grouping"/> в их порядке; поле со значением true получает ещё и промежуточные итоги.
        /// Суммируются поля <paramref name="sumFields"/>. Если <paramref name="checkedData"/> содержит строки,
        /// берутся только строки списка, значение поля <paramref name="clCode"/> (если его нет в списке или в
        /// <paramref name="checkedData"/> — первого столбца <paramref name="checkedData"/>) которых есть среди отмеченных.
        /// </summary>
        /// <returns>Итоги: таблица "summary" с полями групп, суммами, числом строк и видом строки;
        /// Rid — "схема.таблица" кэша.</returns>
        /// <exception cref="SoftException">Нет полей сумм, поле не найдено или не числовое.</exception>
        public static DocumentListOutcome BuildSummary(DocumentListOutcome outcome, string dbName, string cacheTable, Dictionary<string, bool> grouping,
            string[] sumFields, DataTable checkedData, string clCode)
        {
            var source = outcome?.Data != null && outcome.Data.Tables.Count > 0 ? outcome.Data.Tables[0] : throw new SoftException("Нет строк списка для итогов.");
            if (sumFields == null || sumFields.Length == 0)
            {
                throw new SoftException("Не выбраны поля для суммирования.");
            }

            var keys = grouping?.Keys.ToList() ?? new List<string>();
            foreach (var column in keys.Concat(sumFields).Where(column => !source.Columns.Contains(column)))
            {
                throw new SoftException($"Поле {column} не найдено в списке.");
            }

            foreach (var column in sumFields.Where(column => !IsNumeric(source.Columns[column].DataType)))
            {
                throw new SoftException($"Поле {column} не числовое: его нельзя суммировать.");
            }

            IEnumerable<DataRow> rows = source.Rows.Cast<DataRow>();
            if (checkedData != null && checkedData.Columns.Count > 0 && checkedData.Rows.Count > 0)
            {
                var idColumn = !string.IsNullOrEmpty(clCode) && source.Columns.Contains(clCode) && checkedData.Columns.Contains(clCode)
                    ? clCode
                    : checkedData.Columns[0].ColumnName;
                var ids = new HashSet<string>(checkedData.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[idColumn])));
                rows = rows.Where(row => ids.Contains(Convert.ToString(row[idColumn])));
            }

            var summary = new DataTable("summary");
            foreach (var key in keys)
            {
                summary.Columns.Add(key, source.Columns[key].DataType);
            }

            foreach (var field in sumFields)
            {
                summary.Columns.Add(PREFIX_COL_SUM + field, typeof(decimal));
            }

            summary.Columns.Add(COUNT_COLUMN, typeof(int));
            summary.Columns.Add(TYPE_COLUMN, typeof(string));

            var list = rows.ToList();
            Emit(summary, list, keys, grouping, sumFields, 0, new List<object>());
            AddRow(summary, list, new List<object>(), keys.Count, sumFields, "total");

            var data = new DataSet();
            data.Tables.Add(summary);
            return new DocumentListOutcome
            {
                Data = data,
                ObjectCode = outcome.ObjectCode,
                Rid = $"{dbName}.{cacheTable}",
                Schema = summary.Columns.Cast<DataColumn>()
                    .Select(column => new ColumnSchema(column.ColumnName, column.Ordinal, column.MaxLength, 0, 0, 0, column.DataType, column.DataType.Name))
                    .ToList()
            };
        }

        private static void Emit(DataTable summary, List<DataRow> rows, List<string> keys, Dictionary<string, bool> grouping, string[] sumFields, int level, List<object> prefix)
        {
            if (level == keys.Count)
            {
                if (keys.Count > 0)
                {
                    AddRow(summary, rows, prefix, keys.Count, sumFields, "group");
                }

                return;
            }

            var key = keys[level];
            foreach (var group in rows.GroupBy(row => row[key]).OrderBy(group => group.Key, KeyComparer.Instance))
            {
                var groupPrefix = new List<object>(prefix) { group.Key };
                var groupRows = group.ToList();
                Emit(summary, groupRows, keys, grouping, sumFields, level + 1, groupPrefix);
                if (grouping[key] && level < keys.Count - 1)
                {
                    AddRow(summary, groupRows, groupPrefix, keys.Count, sumFields, "subtotal");
                }
            }
        }

        private static void AddRow(DataTable summary, List<DataRow> rows, List<object> prefix, int keyCount, string[] sumFields, string type)
        {
            var values = new object[summary.Columns.Count];
            for (var i = 0; i < keyCount; i++)
            {
                values[i] = i < prefix.Count ? prefix[i] : DBNull.Value;
            }

            for (var i = 0; i < sumFields.Length; i++)
            {
                var field = sumFields[i];
                values[keyCount + i] = rows.Where(row => row[field] != DBNull.Value).Sum(row => Convert.ToDecimal(row[field]));
            }

            values[keyCount + sumFields.Length] = rows.Count;
            values[keyCount + sumFields.Length + 1] = type;
            summary.Rows.Add(values);
        }

        private static bool IsNumeric(Type type)
        {
            return type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(short)
                   || type == typeof(byte) || type == typeof(double) || type == typeof(float);
        }

        /// <summary>
        /// Порядок значений групп: пустые первыми, затем по значению.
        /// </summary>
        private class KeyComparer : IComparer<object>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public int Compare(object x, object y)
            {
                var xEmpty = x == null || x == DBNull.Value;
                var yEmpty = y == null || y == DBNull.Value;
                if (xEmpty || yEmpty)
                {
                    return xEmpty == yEmpty ? 0 : xEmpty ? -1 : 1;
                }

                return x is IComparable comparable && x.GetType() == y.GetType()
                    ? comparable.CompareTo(y)
                    : string.Compare(Convert.ToString(x), Convert.ToString(y), StringComparison.CurrentCulture);
            }
        }
    }
}
