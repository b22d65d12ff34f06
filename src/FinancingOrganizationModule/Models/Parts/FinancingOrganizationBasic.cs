using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    /// <summary>
    /// Основна информация за финансиращи организации
    /// </summary>
    public class FinancingOrganizationBasic : Entity
    {
        /// <summary>
        /// ЕИК
        /// </summary>
        public string Uic { get; set; }

        /// <summary>
        /// Име
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Име на езикът за кореспонденция
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Съкратено име
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Съкратено име на езикът за кореспонденция
        /// </summary>
        public string ShortNameAlt { get; set; }
    }
}
