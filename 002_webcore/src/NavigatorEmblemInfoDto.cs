/*
 * Carries an organisation name and an emblem setting value as public fields.
 */
namespace web_core
{
    public class NavigatorEmblemInfoDto
    {
        public string OrgName;
        public string EmblemSettingsPropertyValue;
    }
}
