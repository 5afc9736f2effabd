/*
 * Holds a file name, a relative file name and a type string.
 */
namespace web_core
{
    public class FileNameModel
    {
        public string fileName;
        public string relFileName;
        public string type;
    }
}
