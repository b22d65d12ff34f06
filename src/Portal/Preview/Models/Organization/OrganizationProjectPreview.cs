/*
 * Pairs a project's lot id with its basic data, for an organization preview.
 */
using LanriZa.ProjectModule.Models;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationProjectPreview
    {
        public int ProjectLotId { get; set; }
        public ProjectBasic ProjectBasic { get; set; }
    }
}
