/*
 * Bundles a UserSqlDatesPeriodData value with a list of variants, each a plain name paired with a
 * SelectListPeriod value.
 */
using Allabex.Meta.DomainObjects;
using System.Collections.Generic;

namespace web_core
{
    public class UserSettingsPeriodDataDto
    {
        public UserSqlDatesPeriodData dates;
        public List<UserDatePeriodVariantDto> periodVariants;
    }

    public class UserDatePeriodVariantDto
    {
        public string name;
        public SelectListPeriod value;
    }
}
