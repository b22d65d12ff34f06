/*
 * Groups an organization lot number with the organization's data and the data of its projects.
 */
using System.Collections.Generic;
using LanriZa.Lots.ProjectModule.Dtos;
using LanriZa.OrganizationModule;

namespace LanriZa.Application.Models
{
    public class OrganizationApplication
    {
        public int OrganizationLotNumber { get; set; }

        public OrganizationDto OrganizationDto { get; set; }

        public ICollection<ProjectDto> ProjectDtos { get; set; }
    }
}
