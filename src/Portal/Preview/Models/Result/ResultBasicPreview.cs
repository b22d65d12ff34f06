/*
 * Carries a result's basic data and lot number, together with the lot id and basic data of the
 * organization, purpose and project it is linked to.
 */
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;

namespace LanriZa.Portal.Preview.Models.Result
{
    public class ResultBasicPreview
    {
        public ResultBasic ResultBasic { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public int PurposeLotId { get; set; }
        public PurposeBasic PurposeBasic { get; set; }
        public int ProjectLotId { get; set; }
        public ProjectBasic ProjectBasic { get; set; }
        public int ResultLotNumber { get; set; }
    }
}
