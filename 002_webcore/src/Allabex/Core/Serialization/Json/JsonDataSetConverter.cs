using Newtonsoft.Json.Converters;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// Пишет DataSet как объект таблиц: имя таблицы — массив строк с полями по именам столбцов.
    /// </summary>
    public class JsonDataSetConverter : DataSetConverter
    {
    }
}
