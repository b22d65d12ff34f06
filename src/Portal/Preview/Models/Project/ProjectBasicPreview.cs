/*
 * Carries a project's basic data and lot number, with the lot id and basic data of a linked
 * organization and of a linked scientist.
 */
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectBasicPreview
    {
        public ProjectBasic ProjectBasic { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public int ScientistLotId { get; set; }
        public ScientistBasic ScientistBasic { get; set; }
        public int ProjectLotNumber { get; set; }
    }
}
