using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData.Models;
using LanriZa.ComplexModule.Enums;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule;

namespace LanriZa.ComplexModule.Models
{
    /// <summary>
    /// Member of a complex: a scientific organization, a financing organization or one outside
    /// the register, as OrganizationTypeEnum says. The linked commits are not stored and are
    /// filled in from the lot ids for display only.
    /// </summary>
    public class ComplexOrganization : Entity
    {
        public OrganizationTypeEnum? OrganizationTypeEnum { get; set; }

        public int? OrganizationLotId { get; set; }

        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }

        public int? FinancingOrganizationLotId { get; set; }

        [NotMapped]
        public FinancingOrganizationCommit FinancingOrganizationCommit { get; set; }
    }
}
