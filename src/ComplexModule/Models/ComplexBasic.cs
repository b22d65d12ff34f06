using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.ComplexModule.Nomenclatures.Models;
using LanriZa.OrganizationModule;

namespace LanriZa.ComplexModule.Models
{
    /// <summary>
    /// Basic data of one complex version. Each coordinator, when flagged as an organization of
    /// the register (RND), is held as a lot id; its commit is not stored and is filled in for
    /// display only.
    /// </summary>
    public class ComplexBasic : Entity
    {
        public string Name { get; set; }

        public string NameAlt { get; set; }

        public string KeyWords { get; set; }

        public string KeyWordsAlt { get; set; }

        public int? AreaOfActivityId { get; set; }

        [SkipUpdate]
        public AreaOfActivity AreaOfActivity { get; set; }

        public bool IsCoordinatorRND { get; set; }

        public int? OrganizationCoordinatorLotId { get; set; }

        [NotMapped]
        public OrganizationCommit OrganizationCoordinatorCommit { get; set; }

        public bool IsFinancialCoordinatorRND { get; set; }

        public int? OrganizationFinancialCoordinatorLotId { get; set; }

        [NotMapped]
        public OrganizationCommit OrganizationFinancialCoordinatorCommit { get; set; }

        public bool IsScientificCoordinatorRND { get; set; }

        public int? OrganizationScientificCoordinatorLotId { get; set; }

        [NotMapped]
        public OrganizationCommit OrganizationScientificCoordinatorCommit { get; set; }
    }
}
