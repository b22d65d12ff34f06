/*
 * Holds the identifying data of a financed organization: its Uic, name and short name, each with
 * an Alt variant. FinancedOrganizationFilterDto searches Uic, Name and NameAlt.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationBasic : Entity
    {
        public string Uic { get; set; }

        public string Name { get; set; }

        public string NameAlt { get; set; }

        public string ShortName { get; set; }

        public string ShortNameAlt { get; set; }
    }
}
