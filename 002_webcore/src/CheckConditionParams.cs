/*
 * Holds a single condition string, bound as one parameter object.
 */
namespace web_core
{
    public class CheckConditionParams
    {
        public string Condition;
    }

}
