using System;
using System.Collections.Generic;

namespace Allabex.SMU.DomainObjects.ROI.DataLoader
{
    /// <summary>
    /// Условия поиска в Росреестр Онлайн: кадастровые номера или части адреса (коды ОКАТО, типы и имена).
    /// </summary>
    public class RoiSearchSettings : ICloneable
    {
        /// <summary>
        /// Кадастровые номера.
        /// </summary>
        public List<string> Numbers { get; set; }

        public RoiSearchType SearchType { get; set; }

        /// <summary>
        /// ОКАТО субъекта РФ.
        /// </summary>
        public string SubjectOkato { get; set; }

        /// <summary>
        /// ОКАТО района.
        /// </summary>
        public string RayonOkato { get; set; }

        /// <summary>
        /// Тип населённого пункта (сокращение).
        /// </summary>
        public string NPunktType { get; set; }

        /// <summary>
        /// ОКАТО населённого пункта.
        /// </summary>
        public string NPunktOkato { get; set; }

        /// <summary>
        /// Тип улицы (сокращение).
        /// </summary>
        public string StreetType { get; set; }

        public string Street { get; set; }

        public string House { get; set; }

        public string Apartment { get; set; }

        /// <summary>
        /// Копия условий (со своим списком номеров).
        /// </summary>
        public object Clone()
        {
            var copy = (RoiSearchSettings)MemberwiseClone();
            copy.Numbers = Numbers == null ? null : new List<string>(Numbers);
            return copy;
        }
    }
}
