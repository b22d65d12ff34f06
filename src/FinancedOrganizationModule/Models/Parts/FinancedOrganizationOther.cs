/*
 * Holds three free-text acts of a financed organization, CreationAct, ChangeAct and TerminateAct,
 * each with an Alt variant.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationOther : Entity
    {
        public string CreationAct { get; set; }

        public string CreationActAlt { get; set; }

        public string ChangeAct { get; set; }

        public string ChangeActAlt { get; set; }

        public string TerminateAct { get; set; }

        public string TerminateActAlt { get; set; }
    }
}
