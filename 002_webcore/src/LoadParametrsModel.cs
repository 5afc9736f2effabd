/*
 * Load parameters held as strings, except showError, which is an untyped object and so can hold
 * any value.
 */
namespace web_core
{
    public class LoadParametrsModel
    {
        public string url;
        public string rid;
        public string loadParams;
        public object showError;
        public string dataSourceKey;
        public string idObjX;
        public string noNeedSession;
    }
}
