/*
 * Immutable description of one result column: its name, ordinal, size, precision, scale, provider
 * type code, .NET type and type name. Every value is set once in the constructor and exposed as a
 * read-only property.
 */
using System;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Описание столбца результата запроса.
    /// </summary>
    public class ColumnSchema
    {
        public ColumnSchema(string columnName, int columnOrdinal, int columnSize, int numericPrecision, int numericScale, int providerType, Type dataType, string dataTypeName)
        {
            ColumnName = columnName;
            ColumnOrdinal = columnOrdinal;
            ColumnSize = columnSize;
            NumericPrecision = numericPrecision;
            NumericScale = numericScale;
            ProviderType = providerType;
            // The dataType argument is stored in DataType2; the class has no property named
            // DataType.
            DataType2 = dataType;
            DataTypeName = dataTypeName;
        }

        public string ColumnName { get; }

        public int ColumnOrdinal { get; }

        public int ColumnSize { get; }

        public int NumericPrecision { get; }

        public int NumericScale { get; }

        /// <summary>
        /// Provider type is kept as a plain integer code, not as an enum.
        /// </summary>
        public int ProviderType { get; }

        /// <summary>
        /// Тип значений столбца в .NET.
        /// </summary>
        public Type DataType2 { get; }

        public string DataTypeName { get; }
    }
}
