/*
 * Reads the emblem switch from platform settings and, for a user, builds a small DTO that pairs
 * the organisation name with the user's emblem setting value. GetEmblemInfo returns null when
 * either value is empty or any step throws, so callers only need a null check.
 */
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;

namespace web_core.Models
{
    public class NavigatorEmblemLoader
    {
        private const string SETTING_NAME = "UseEmblem";
        private const string EMBLEM_CODE = "NASTR_EDS_GROUP";
        private const string EMBLEM_PROPERTY = "FIELD_EDS_EMBLEM";
        private const string CORR_OUTCOME_NAME_COLUMN = "name";

        public static bool IsEnabled()
        {
            return CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings.Get(SETTING_NAME, false);
        }

        public static async Task<NavigatorEmblemInfoDto> GetEmblemInfo(UserSession user, CancellationToken cancellationToken)
        {
            try
            {
                string emblem = await UsersSettings.GetValueAsync(user, EMBLEM_CODE, EMBLEM_PROPERTY, cancellationToken);
                if (string.IsNullOrEmpty(emblem))
                {
                    return null;
                }

                var model = SimpleModelProvider.ResolveModel<RegistrationModel>(dataSource: user.DataSource);
                var corrOutcome = await model.GetUserCorrAsync(cancellationToken);
                string orgName = null;
                // Only the first row of the first table is read; a missing outcome or data gives
                // null, but an empty table collection or row collection throws on the index and
                // lands in the catch.
                var row = corrOutcome?.Data?.Tables[0]?.Rows?[0];
                if (row != null)
                {
                    orgName = row[CORR_OUTCOME_NAME_COLUMN].ToString();
                }

                if (string.IsNullOrEmpty(orgName))
                {
                    return null;
                }

                return new NavigatorEmblemInfoDto
                {
                    OrgName = orgName,
                    EmblemSettingsPropertyValue = emblem
                };
            }
            catch
            {
                // Every failure here, cancellation included, becomes "no emblem" instead of
                // propagating to the caller.
                return null;
            }
        }
    }

    public class NavigatorEmblemInfoDto
    {
        public string OrgName { get; set; }
        public string EmblemSettingsPropertyValue { get; set; }
    }
}
