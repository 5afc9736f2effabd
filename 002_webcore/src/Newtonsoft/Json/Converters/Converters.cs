/*
 * Json.NET converters for dates and ADO.NET data. IsoMfDateTimeConverter writes a DateTime in one
 * format and reads it back by trying a list of exact formats in order, falling back to
 * culture-based parsing when no list is set. DataSetXConverter, DataTableXConverter and
 * DataRowXConverter nest: a set writes each of its tables, and a table writes its column list and
 * then each row. The set and table converters wrap their array in raw script call text instead of
 * emitting plain JSON, so they only write. ColumnSchemaConverter writes a schema as a fixed-order
 * object and reads it back assuming that same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Allabex.Core.DomainObjects;

namespace Newtonsoft.Json.Converters
{
    /// <summary>
    /// Handles only DateTime and DateTime?. DateTimeFormats serves both directions: its first entry
    /// becomes the write format, and all of its entries are parse candidates.
    /// </summary>
    public class IsoMfDateTimeConverter : DateTimeConverterBase
    {
        /// <summary>
        /// Round-trip layout used when no write format is set. The F digits drop trailing zeros of
        /// the fraction, and K adds the zone or offset according to DateTime.Kind.
        /// </summary>
        private const string DefaultDateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";
        public List<string> DateTimeFormats { get; set; }

        /// <summary>
        /// RoundtripKind by default keeps the parsed Kind. The same flags drive parsing and also
        /// decide whether WriteJson converts to UTC.
        /// </summary>
        private DateTimeStyles _dateTimeStyles = DateTimeStyles.RoundtripKind;
        private string _dateTimeSerializeFormat;
        private CultureInfo _culture;

        public DateTimeStyles DateTimeStyles
        {
            get => this._dateTimeStyles;
            set => this._dateTimeStyles = value;
        }

        public string DateTimeSerializeFormat
        {
            get => this._dateTimeSerializeFormat ?? string.Empty;
            // Empty input is stored as null, so an empty format means the default layout is used,
            // and the getter then shows an empty string.
            set => this._dateTimeSerializeFormat = string.IsNullOrEmpty(value) ? null : value;
        }

        public CultureInfo Culture
        {
            // When unset, this falls back to the current thread's culture on each call. It is used
            // for writing and for the DateTime.Parse fallback, but not for exact parsing, which
            // uses the invariant culture.
            get => this._culture ?? CultureInfo.CurrentCulture;
            set => this._culture = value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // On the first write with no explicit format, the first entry of DateTimeFormats is
            // copied in and kept, so later edits to the list do not change it. If that entry is
            // empty, the setter keeps null and the default layout is used.
            if (_dateTimeSerializeFormat == null)
            {
                if (DateTimeFormats?.Count > 0)
                {
                    DateTimeSerializeFormat = DateTimeFormats[0];
                }
            }

            string text;
            if (value is DateTime)
            {
                DateTime dateTime = (DateTime)value;
                // Either universal flag converts the value to UTC before formatting. A Local value
                // is shifted by the machine's offset, while a Utc value stays as it is.
                if ((this._dateTimeStyles & DateTimeStyles.AdjustToUniversal) == DateTimeStyles.AdjustToUniversal || (this._dateTimeStyles & DateTimeStyles.AssumeUniversal) == DateTimeStyles.AssumeUniversal)
                {
                    dateTime = dateTime.ToUniversalTime();
                }
                text = dateTime.ToString(_dateTimeSerializeFormat ?? DefaultDateTimeFormat, this.Culture);
            }
            else
            {
                // Any other value, including null, ends here.
                throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Unexpected value when converting date. Expected DateTime or DateTimeOffset, got {0}.", value?.GetType()));
            }
            writer.WriteValue(text);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reference types and Nullable<T> accept null; only a non-nullable value type such as
            // DateTime sets this to false.
            bool isNullable = true;
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            if (objectType.IsValueType)
            {
                isNullable = (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Nullable<>));
            }

            if (reader.TokenType == JsonToken.Null)
            {
                if (!isNullable)
                {
                    throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Cannot convert null value to {0}.", objectType));
                }
                return null;
            }

            // The reader has already parsed a date token itself, so its value is returned without
            // applying the formats.
            if(reader.TokenType == JsonToken.Date)
            {
                return reader.Value;
            }

            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Unexpected token parsing date. Expected String, got {0}.", reader.TokenType));
            }
            string text = reader.Value.ToString();
            // Empty text maps to null only for nullable targets. For DateTime it falls through and
            // fails during parsing below.
            if (string.IsNullOrEmpty(text) & isNullable)
            {
                return (DateTime?)null;
            }
            if (DateTimeFormats != null)
            {
                // Formats are tried in list order with the invariant culture, and the first exact
                // match wins, so stricter formats belong first. If none match, an exception is
                // thrown and free parsing is not attempted.
                foreach (var item in DateTimeFormats)
                {
                    if (DateTime.TryParseExact(text, item, CultureInfo.InvariantCulture, _dateTimeStyles, out DateTime dt))
                    {
                        return dt;
                    }
                }
                throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Unable to parse {0} as a date", text));
            }
            else
            {
                // Without a format list, parsing uses Culture, so the same text can yield
                // different dates under different cultures, for example with day and month
                // swapped.
                return DateTime.Parse(text, Culture, _dateTimeStyles);
            }
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(DateTime?);
    }

    /// <summary>
    /// Output shape is ClientDataTableByNSJSON([[[type, name], ...], [[row values], ...]]), with
    /// each column type as its full .NET name and each column name lowercased.
    /// </summary>
    public class DataTableXConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writerMain, object value, JsonSerializer serializer)
        {
            DataTable table = (DataTable)value;

            DataRowXConverter rowConverter = new DataRowXConverter();

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            // A private writer collects the whole array so it can be wrapped in the call text and
            // passed to the outer writer as a single raw value.
            JsonWriter writer = new JsonTextWriter(sw);
            writer.WriteStartArray();
            writer.WriteStartArray();
            foreach (DataColumn col in table.Columns)
            {
                writer.WriteStartArray();
                writer.WriteValue(col.DataType.ToString());
                writer.WriteValue(col.ColumnName.ToLower());
                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            writer.WriteStartArray();
            foreach (DataRow row in table.Rows)
            {
                // Rows go through DataRowXConverter directly, so its date handling applies here
                // regardless of which converters the serializer has registered.
                rowConverter.WriteJson(writer, row, serializer);
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
            string jsonText = sw.ToString();
            writer.Close();
            sw.Close();

            writerMain.WriteRawValue($"ClientDataTableByNSJSON({jsonText})");
        }

        /// <summary>
        /// Reading is not supported; these data converters only serialize.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type valueType) => valueType == typeof(DataTable);
    }

    /// <summary>
    /// Writes ClientDataSetByNSJSON([table, ...]), where each table is the raw call text from
    /// DataTableXConverter, in the set's table order.
    /// </summary>
    public class DataSetXConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writerMain, object value, JsonSerializer serializer)
        {
            DataSet dataSet = (DataSet)value;

            DataTableXConverter tableConverter = new DataTableXConverter();

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter writer = new JsonTextWriter(sw);
            writer.WriteStartArray();
            foreach (DataTable table in dataSet.Tables)
                tableConverter.WriteJson(writer, table, serializer);
            writer.WriteEndArray();
            string jsonText = sw.ToString();
            writer.Close();
            sw.Close();

            writerMain.WriteRawValue($"ClientDataSetByNSJSON({jsonText})");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type valueType) => valueType == typeof(DataSet);
    }

    public class DataRowXConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataRow row = (DataRow)value;

            writer.WriteStartArray();
            // Values follow table column order, matching the column list that DataTableXConverter
            // writes first.
            foreach (DataColumn col in row.Table.Columns)
            {
                // The switch tests the short type name, so only DateTime columns get the date
                // treatment. All other values go to the writer as they are.
                switch (col.DataType.Name)
                {
                    case "DateTime":
                        if (row[col] == DBNull.Value)
                            writer.WriteRawValue("");
                        else
                        {
                            DateTime dtVal = (DateTime)row[col];

                            // Values whose hour, minute and second are all zero take the date-only
                            // DateNew form; milliseconds are not checked. Months are written minus
                            // one because script Date months are zero-based, so the 3rd month is
                            // written as 2.
                            if (dtVal.Hour == 0 && dtVal.Minute == 0 && dtVal.Second == 0)//MM/dd/yyyy
                                writer.WriteRawValue($"new DateNew({dtVal.Year},{dtVal.Month - 1},{dtVal.Day})");
                            else
                                writer.WriteRawValue($"new Date({dtVal.Year},{dtVal.Month - 1},{dtVal.Day},{dtVal.Hour},{dtVal.Minute},{dtVal.Second},{dtVal.Millisecond})");
                        }
                        break;
                    default:
                        writer.WriteValue(row[col]);
                        break;
                }
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type valueType) => valueType == typeof(DataRow);
    }

    /// <summary>
    /// Writes eight properties in a fixed order that ReadJson depends on.
    /// </summary>
    public class ColumnSchemaConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            ColumnSchema columnSchema = value as ColumnSchema;
            writer.WriteStartObject();
            writer.WritePropertyName("ColumnName");
            // Column and type names are lowercased on write, so they come back lowercased after a
            // round trip.
            writer.WriteValue(columnSchema.ColumnName.ToLower());

            writer.WritePropertyName("ColumnOrdinal");
            writer.WriteValue(columnSchema.ColumnOrdinal);

            writer.WritePropertyName("ColumnSize");
            writer.WriteValue(columnSchema.ColumnSize);

            writer.WritePropertyName("DataType");
            // Written via Type.ToString(), which gives the full type name that ReadJson resolves
            // with Type.GetType.
            writer.WriteValue(columnSchema.DataType2.ToString());

            writer.WritePropertyName("DataTypeName");
            writer.WriteValue(columnSchema.DataTypeName.ToLower());

            writer.WritePropertyName("NumericPrecision");
            writer.WriteValue(columnSchema.NumericPrecision);

            writer.WritePropertyName("NumericScale");
            writer.WriteValue(columnSchema.NumericScale);

            writer.WritePropertyName("ProviderType");
            writer.WriteValue(columnSchema.ProviderType);


            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading is positional: each pair of Read calls steps over a property name to its
            // value. The object must therefore list exactly these eight properties in the order
            // WriteJson writes them, because names are never checked.
            reader.Read(); reader.Read();
            string columnName = (string)reader.Value;
            reader.Read(); reader.Read();
            int columnOrdinal = Convert.ToInt32(reader.Value);
            reader.Read(); reader.Read();
            int columnSize = Convert.ToInt32(reader.Value);
            reader.Read(); reader.Read();
            System.Type dataType = System.Type.GetType((string)reader.Value ?? string.Empty);
            reader.Read(); reader.Read();
            string dataTypeName = (string)reader.Value;
            reader.Read(); reader.Read();
            int numericPrecision = Convert.ToInt32(reader.Value);
            reader.Read(); reader.Read();
            int numericScale = Convert.ToInt32(reader.Value);
            reader.Read(); reader.Read();
            int providerType = Convert.ToInt32(reader.Value);
            // The final Read moves onto the closing brace, so the outer reader resumes after this
            // object.
            reader.Read();
            return new ColumnSchema(columnName, columnOrdinal, columnSize, numericPrecision, numericScale, providerType, dataType, dataTypeName);
        }

        public override bool CanConvert(Type valueType) => valueType == typeof(ColumnSchema);

    }


#pragma warning restore CS1591
}
