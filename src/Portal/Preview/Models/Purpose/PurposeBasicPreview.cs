/*
 * Carries a purpose's basic data and lot number, with the lot id and basic data of a linked
 * organization and of a linked scientist.
 */
using LanriZa.OrganizationModule;
using LanriZa.PurposeModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Purpose
{
    public class PurposeBasicPreview
    {
        public PurposeBasic PurposeBasic { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public int ScientistLotId { get; set; }
        public ScientistBasic ScientistBasic { get; set; }
        public int PurposeLotNumber { get; set; }
    }
}
