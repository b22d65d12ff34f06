/*
 * Entity recording a rename of a speciality: the user and their full name, the change date, the
 * old name, and a computed one-line export summary.
 */
namespace LanriZa.Nomenclatures
{
    using System;

    using AbInfrastructure.EntityData.Models;

    public class SpecialityHistory : Entity
    {
        public int UserId { get; set; }

        public string UserFullname { get; set; }

        public Speciality Speciality { get; set; }

        public int SpecialityId { get; set; }

        public string SpecialityOldName { get; set; }

        public DateTime ChangeDate { get; set; }

        public string ExportSpecialityHistoryInfo
        {
            get
            {
                // Joins fixed Bulgarian labels with the date in the current culture's short
                // format; a null old name or user name becomes empty text rather than an error.
                return "Промяна на " + this.ChangeDate.ToShortDateString()
                                               + "; Старо име -" + this.SpecialityOldName
                                               + "; от потребител - "
                                               + this.UserFullname;
            }
        }
    }
}
