/*
 * Pairs a competition's lot id with its basic data, for listing under a financing organization.
 */
using LanriZa.CompetitionModule.Models;

namespace LanriZa.Portal.Preview.Models.FinancingOrganization
{
    public class FinancingOrganizationCompetitionPreview
    {
        public int CompetitionLotId { get; set; }
        public CompetitionBasic CompetitionBasic { get; set; }
    }
}
