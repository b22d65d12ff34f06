using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationManager : Entity
    {
        /// <summary>
        /// Имена на лицето, представляващо източника
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// This is the name in the correspondence language.
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Длъжност
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// Длъжност на езикът за кореспонденция
        /// </summary>
        public string PositionAlt { get; set; }
    }
}
