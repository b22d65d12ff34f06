/*
 * Pairs a competition's basic data and lot number with the lot id and basic data of a financing
 * organization, for a portal preview.
 */
using LanriZa.CompetitionModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;

namespace LanriZa.Portal.Preview.Models.Competition
{
    public class CompetitionBasicPreview
    {
        public CompetitionBasic CompetitionBasic { get; set; }
        public int FinancingOrganizationLotId { get; set; }
        public FinancingOrganizationBasic FinancingOrganizationBasic { get; set; }
        public int CompetitionLotNumber { get; set; }
    }
}
