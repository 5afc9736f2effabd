/*
 * A plain pair of public string fields, name and code.
 */
namespace web_core
{
    public class TemplateDto
    {
        public string name;
        public string code;
    }
}
