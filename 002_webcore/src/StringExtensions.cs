/*
 * Capitalizes a string: first character upper-cased, the rest lower-cased; null and empty pass
 * through.
 */
namespace web_core
{
    public static class StringExtensions
    {
        public static string FirstCharToUpper(this string input) =>
            input switch
            {
                null => null,
                "" => "",
                _ => input[0].ToString().ToUpper() + input.Substring(1).ToLower()
            };
    }
}
