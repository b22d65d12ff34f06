/*
 * Basic person data from an application: names, Uic, gender, birth date with a foreign-birth flag,
 * citizenship id and part id.
 */
using LanriZa.Ems.Enums;
using System;

namespace LanriZa.Ems.Models
{
    public class PersonBasic
    {
        public LotTypeEnum? LotType { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string Uic { get; set; }
        /// <summary>
        /// Gender is a non-nullable int, so it reads 0 when never set.
        /// </summary>
        public int Gender { get; set; }
        public DateTime? BirthDate { get; set; }
        public bool IsForeignBirth { get; set; }
        public int? CitizenshipId { get; set; }
        public Guid? PartId { get; set; }
    }
}
