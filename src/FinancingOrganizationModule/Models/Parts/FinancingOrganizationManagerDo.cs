/*
 * Input shape for a manager. Name is required, so a null, empty or whitespace-only name fails
 * validation with the NameIsRequired resource message.
 */
using System.ComponentModel.DataAnnotations;
using AbInfrastructure.EntityData;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationManagerDo
    {
        [Required(ErrorMessageResourceName = "NameIsRequired", ErrorMessageResourceType = typeof(MessageResource))]
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string Position { get; set; }
        public string PositionAlt { get; set; }
    }
}
