/*
 * Holds three string fields read together as one model: json_cache, checkedOnClient and idColumn.
 */
namespace web_core
{
    public class CheckedRecordModel
    {
        public string json_cache;
        public string checkedOnClient;
        public string idColumn;
    }
}
