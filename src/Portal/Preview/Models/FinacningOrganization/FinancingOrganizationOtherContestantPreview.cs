/*
 * Pairs a financing organization's other-contestant record with the basic data of the financing
 * organization and of an organization, for a portal preview.
 */
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.OrganizationModule;

namespace LanriZa.Portal.Preview.Models.FinacningOrganization
{
    public class FinancingOrganizationOtherContestantPreview
    {
        public FinancingOrganizationOtherContestant FinancingOrganizationOtherContestant { get; set; }
        public FinancingOrganizationBasic FinancingOrganizationBasic { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
    }
}
