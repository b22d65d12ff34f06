/*
 * Pairs a project's partner organization record with that organization's lot id and basic data.
 */
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectPartnerOrganizationPreview
    {
        public ProjectPartnerOrganization ProjectPartnerOrganization { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
    }
}
