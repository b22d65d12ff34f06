/*
 * Carries a program's basic data and lot number, with the lot id and basic data of its financing
 * organization.
 */
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.ProgramModule.Models;

namespace LanriZa.Portal.Preview.Models.Program
{
    public class ProgramBasicPreview
    {
        public ProgramBasic ProgramBasic { get; set; }
        public int FinancingOrganizationLotId { get; set; }
        public FinancingOrganizationBasic FinancingOrganizationBasic { get; set; }
        public int ProgramLotNumber { get; set; }
    }
}
