using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.SMU.DomainObjects.ROI.DataLoader;

namespace Allabex.MSS.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Справочник сведений Росреестр Онлайн: условия поиска объектов и адрес для поиска по адресу.
    /// </summary>
    public class RosreestrOnlineInfoIdentifier : DictionaryIdentifier
    {
        /// <summary>
        /// Условия поиска.
        /// </summary>
        public RoiSearchSettings SearchSettings { get; set; }

        /// <summary>
        /// Адрес одной строкой, который разбирается для поиска по адресу.
        /// </summary>
        public string Address { get; set; }
    }
}
