using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Nomenclatures;
using LanriZa.ProgramModule.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProgramModule.Models
{
    /// <summary>
    /// Основни данни за Програма
    /// </summary>
    public class ProgramBasic : AbInfrastructure.EntityData.Models.Entity
    {
        /// <summary>
        /// Id на партида обстоятелства на управляващата организация
        /// </summary>
        public int? FinancingOrganizationLotId { get; set; }

        /// <summary>
        /// Commit на властта (за валидация при approve и наредимост в actual)
        /// </summary>
        [NotMapped]
        public FinancingOrganizationCommit FinancingOrganizationCommit { get; set; }

        /// <summary>
        /// Име на програма
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Име на програма на английски
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Бюджет
        /// </summary>
        public decimal? Budget { get; set; }

        /// <summary>
        /// Уеб страница
        /// </summary>
        public string WebPageUrl { get; set; }

        /// <summary>
        /// Тип програма
        /// </summary>
        public ProgramType? ProgramType { get; set; }

    }
}
