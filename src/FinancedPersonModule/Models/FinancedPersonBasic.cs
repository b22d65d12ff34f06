/*
 * Holds the basic identifying data of a financed person: names with alternate forms, UIC, gender,
 * birth date, birth place and citizenship. Related entities are referenced by nullable ids.
 * HideUin masks the UIC in place on the instance.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ScientistModule;
using System;
using System.Text;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonBasic : Entity
    {
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string Uic { get; set; }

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
        /// Keeps the first six characters and replaces each later one with an asterisk. For example
        /// "8001011234" has 10 characters, gives replaceLength 4 and becomes "800101****". A null
        /// UIC is left unchanged.
        /// </summary>
        public void HideUin()
        {
            if (Uic == null)
            {
                return;
            }

            // Values of six characters or fewer, including an empty string, become a fixed six
            // asterisks, so their length is hidden as well.
            if (Uic.Length > 6)
            {
                int replaceLength = Uic.Length - 6;
                var uinArray = new StringBuilder(Uic);
                uinArray.Remove(6, replaceLength);
                uinArray.Insert(6, new string('*', replaceLength));

                this.Uic = uinArray.ToString();
            }
            else
                this.Uic = "******"; // Ако УИН е до 6 знака, да не се вижда.
        }

    }
}
