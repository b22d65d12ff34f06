/*
 * Input shape for another contestant. A blank Contestant fails validation with the NameIsRequired
 * resource message.
 */
using AbInfrastructure.EntityData;
using System.ComponentModel.DataAnnotations;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationOtherContestantDo
    {
        [Required(ErrorMessageResourceName = "NameIsRequired", ErrorMessageResourceType = typeof(MessageResource))]
        public string Contestant { get; set; }

        public string ContestantAlt { get; set; }
    }
}
