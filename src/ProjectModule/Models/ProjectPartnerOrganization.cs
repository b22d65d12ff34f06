/*
 * Describes one partner organization of a project: its RND type, an optional organization lot id
 * beside a NotMapped commit that EF never loads, and organization and position text with Alt
 * versions.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.OrganizationModule.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.OrganizationModule;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectPartnerOrganization : Entity
    {
        public OrganizationRndType OrganizationRndType { get; set; }
        public int? OrganizationLotId { get; set; }
        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }
 
        public string PartnerOrganization { get; set; }
        public string PartnerOrganizationAlt { get; set; }
        public string Position { get; set; }
        public string PositionAlt { get; set; }
    }
}
