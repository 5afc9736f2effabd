/*
 * Holds one string field, rid, as a one-value model.
 */
namespace web_core
{
    public class DelTaskModel
    {
        public string rid;
    }
}
