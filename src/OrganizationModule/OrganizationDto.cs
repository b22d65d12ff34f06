/*
 * Aggregates an organization's data into one object: single sections for basic, correspondence,
 * other, additional and financing information, and collections for equipment, managers, program
 * interests, specialities, accredited research areas and support staff.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.Entity;
using System.Web;

using LanriZa.Lots.OrganizationModule.Models;

namespace LanriZa.OrganizationModule
{
    public class OrganizationDto
	{
        public OrganizationBasicDto OrganizationBasic { get; set; }
        public OrganizationCorrespondenceDto OrganizationCorrespondence { get; set; }
        public OrganizationOtherDto OrganizationOther { get; set; }
        public OrganizationAdditionalDto OrganizationAdditional { get; set; }
        public LanriZa.OrganizationModule.Models.OrganizationFinancingInformationDto OrganizationFinancingInformation { get; set; }
        public ICollection<EquipmentDto> Equipments { get; set; }
        public ICollection<OrganizationManagerDto> OrganizationManagers { get; set; }
        public ICollection<LanriZa.OrganizationModule.Models.OrganizationProgramInterestDto> OrganizationProgramInterests { get; set; }
        /// <summary>
        /// The speciality, research-area and support-staff item types live in the Parts namespace,
        /// which is not imported, hence the full names.
        /// </summary>
        public ICollection<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationSpecialityDto> OrganizationSpecialities { get; set; }
        public ICollection<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationAccreditedResearchAreaDto> OrganizationAccreditedResearchAreas { get; set; }
        public ICollection<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationSupportStaffDto> OrganizationSupportStaffs { get; set; }

        /// <summary>
        /// Every collection starts as an empty list so callers can add items or enumerate without
        /// null checks; the single-section properties stay null until assigned.
        /// </summary>
        public OrganizationDto()
        {
            this.Equipments = new List<EquipmentDto>();
            this.OrganizationManagers = new List<OrganizationManagerDto>();
            this.OrganizationProgramInterests = new List<LanriZa.OrganizationModule.Models.OrganizationProgramInterestDto>();
            this.OrganizationSpecialities = new List<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationSpecialityDto>();
            this.OrganizationAccreditedResearchAreas = new List<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationAccreditedResearchAreaDto>();
            this.OrganizationSupportStaffs = new List<LanriZa.Lots.OrganizationModule.Models.Parts.OrganizationSupportStaffDto>();
        }
    }
}
