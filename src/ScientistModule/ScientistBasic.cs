/*
 * Entity with a scientist's identity data: identifier, active flag, names, gender, birth date and
 * birth place, and citizenship. Each lookup is kept as a nullable id next to a navigation property
 * marked SkipUpdate. HideUin masks the identifier in place, so the object can be returned with
 * only its first characters visible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    public class ScientistBasic : Entity
    {
        public string Uic { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
        
        public int? GenderId { get; set; }
        [SkipUpdate]
        public Gender Gender { get; set; }
        public DateTime? BirthDate { get; set; }
        public bool IsForeignBirth { get; set; }

        public int? BirthPlaceCountryId { get; set; }
        [SkipUpdate]
        public Country BirthPlaceCountry { get; set; }
        public int? BirthPlaceSettlementId { get; set; }
        [SkipUpdate]
        public Settlement BirthPlaceSettlement { get; set; }
        public string BirthPlaceForeignSettlement { get; set; }

        public string BirthPlaceForeignSettlementAlt { get; set; }
        
        public int? CitizenshipId { get; set; }
        [SkipUpdate]
        public Country Citizenship { get; set; }

        /// <summary>
        /// Keeps the first six characters and replaces each later one with an asterisk, so the
        /// length stays the same: "1234567890" becomes "123456****". A value of six characters or
        /// fewer, including an empty string, becomes exactly six asterisks, which also hides its
        /// length. A null Uic is left null.
        /// </summary>
        public void HideUin()
        {
            if (Uic == null)
            {
                return;
            }
            
            if (Uic.Length > 6)
            {
                var count = Uic.Length - 6;

                var newUic = new StringBuilder(Uic);
                newUic.Remove(6, count);
                newUic.Insert(6, new string('*', count));
                Uic = newUic.ToString();
            }
            else
            {
                Uic = "******";
            }
        }
    }
}
