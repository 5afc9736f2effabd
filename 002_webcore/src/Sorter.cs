/*
 * Pairs a property name with a sort direction string.
 */
namespace web_core
{
    public class Sorter
    {
        public string property;
        public string direction;
    }
}
