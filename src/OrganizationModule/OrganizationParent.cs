/*
 * Links an organization to its parent through a nullable commit id; the DTO carries only the
 * parent's basic data.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Attributes;

namespace LanriZa.OrganizationModule
{
    public class OrganizationParent : Entity
    {
        public int? ParentOrganizationCommitId { get; set; }
        public OrganizationBasic ParentOrganization { get; set; }
    }

    public class OrganizationParentDto
    {
        public OrganizationBasicDto ParentOrganization { get; set; }
    }

}
