/*
 * Holds one manager of a financed organization: a name and a position, each with an Alt variant.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationManager : Entity
    {
        public string Name { get; set; }

        public string NameAlt { get; set; }

        public string Position { get; set; }

        public string PositionAlt { get; set; }
    }
}
