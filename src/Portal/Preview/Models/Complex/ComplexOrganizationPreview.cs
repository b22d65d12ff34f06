/*
 * Wraps a complex organization together with the lot ids and basic data of its linked financing
 * organization and organization. It also supplies a mapping that builds this wrapper from a
 * complex organization part.
 */
using LanriZa.ComplexModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.OrganizationModule;
using System;

namespace LanriZa.Portal.Preview.Models.Complex
{
    public class ComplexOrganizationPreview
    {
        public ComplexOrganization ComplexOrganization { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public int FinancingOrganizationLotId { get; set; }
        public FinancingOrganizationBasic FinancingOrganizationBasic { get; set; }

        /// <summary>
        /// A static mapping delegate, suited to a LINQ Select over a sequence of parts.
        /// </summary>
        public static Func<ComplexOrganizationPart, ComplexOrganizationPreview> FromComplexOrganizationPart => part =>
         {
             var preview = new ComplexOrganizationPreview
             {
                 ComplexOrganization = part.Entity
             };

             // Each link is optional: when its lot id is null, the matching id stays 0 and its
             // basic data stays null.
             if (part.Entity.FinancingOrganizationLotId.HasValue)
             {
                 preview.FinancingOrganizationLotId = part.Entity.FinancingOrganizationLotId.Value;
                 // The commit's basic part is read only when a lot id is present.
                 preview.FinancingOrganizationBasic = part.Entity.FinancingOrganizationCommit.FinancingOrganizationBasicPart.Entity;
             }

             if (part.Entity.OrganizationLotId.HasValue)
             {
                 preview.OrganizationLotId = part.Entity.OrganizationLotId.Value;
                 preview.OrganizationBasic = part.Entity.OrganizationCommit.OrganizationBasicPart.Entity;
             }

             return preview;
         };
    }
}
