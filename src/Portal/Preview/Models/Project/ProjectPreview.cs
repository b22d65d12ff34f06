/*
 * Gathers the portal view of one project: its basic and financing previews, plus lists of partner
 * organizations, partner scientists, team scientists and results. Each list item carries a lot id
 * and basic data.
 */
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectPreview
    {
        public ProjectBasicPreview ProjectBasicPreview { get; set; }
        public ProjectFinancingInformationPreview ProjectFinancingInformationPreview { get; set; }
        public IEnumerable<ProjectPartnerOrganizationPreview> ProjectPartnerOrganizationPreviews { get; set; }
        public IEnumerable<ProjectPartnerScientistPreview> ProjectPartnerScientistPreviews { get; set; }
        public IEnumerable<ProjectTeamScientistPreview> ProjectTeamScientistPreviews { get; set; }
        public IEnumerable<ProjectResultPreview> ProjectResultPreviews { get; set; }
    }
}
