/*
 * Gathers what the portal shows for one financing organization: its basic, correspondence and
 * other sections, and its managers. It also holds lists of linked other contestants, competitions,
 * programs and complexes, mostly as a lot id plus basic data. The other-contestant preview type
 * lives in the namespace spelled FinacningOrganization, which is why the second using is needed.
 */
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Portal.Preview.Models.FinacningOrganization;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.FinancingOrganization
{
    public class FinancingOrganizationPreview
    {
        public FinancingOrganizationBasic FinancingOrganizationBasic { get; set; }
        public FinancingOrganizationCorrespondence FinancingOrganizationCorrespondence { get; set; }
        public FinancingOrganizationOther FinancingOrganizationOther { get; set; }
        public IEnumerable<FinancingOrganizationManager> FinancingOrganizationManagers { get; set; }
        public IEnumerable<FinancingOrganizationOtherContestantPreview> FinancingOrganizationOtherContestantPreviews { get; set; }
        public IEnumerable<FinancingOrganizationCompetitionPreview> FinancingOrganizationCompetitionPreviews { get; set; }
        public IEnumerable<FinancingOrganizationProgramPreview> FinancingOrganizationProgramPreviews { get; set; }
        public IEnumerable<FinancingOrganizationComplexPreview> FinancingOrganizationComplexPreviews { get; set; }
        public int FinancingOrganizationLotNumber { get; set; }
    }
}
