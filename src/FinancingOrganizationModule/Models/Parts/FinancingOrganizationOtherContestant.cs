using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public partial class FinancingOrganizationOtherContestant : Entity // Други кандидати/съучастници
    {
        /// <summary>
        /// Имена на лицето, представляващо източника
        /// </summary>
        public string Contestant { get; set; }

        /// <summary>
        /// This is the contestant text in the correspondence language.
        /// </summary>
        public string ContestantAlt { get; set; }
    }
}
