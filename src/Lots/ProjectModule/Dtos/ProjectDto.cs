/*
 * Carries one project as a transfer object: a nullable lot number, the basic and financing
 * sections as single objects, and partner organizations, partner scientists and team scientists as
 * collections.
 */
using System.Collections.Generic;
using LanriZa.ProjectModule.Models;

namespace LanriZa.Lots.ProjectModule.Dtos
{
    public class ProjectDto
    {
        public int? ProjectLotNumber { get; set; }

        public ProjectBasicDto ProjectBasic { get; set; }

        public ICollection<ProjectPartnerOrganizationDto> ProjectPartnerOrganizations { get; set; }

        public ICollection<ProjectPartnerScientistDto> ProjectPartnerScientists { get; set; }

        public ICollection<ProjectTeamScientistDto> ProjectTeamScientists { get; set; }

        public ProjectFinancingInformationDto ProjectFinancingInformation { get; set; }

        /// <summary>
        /// Starts each of the three collections as an empty list, so a new instance can be
        /// enumerated or added to without null checks.
        /// </summary>
        public ProjectDto()
        {
            ProjectPartnerOrganizations = new List<ProjectPartnerOrganizationDto>();
            ProjectPartnerScientists = new List<ProjectPartnerScientistDto>();
            ProjectTeamScientists = new List<ProjectTeamScientistDto>();
        }
    }
}
