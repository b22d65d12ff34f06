/*
 * Part wrapper for OrganizationProject that derives from Part rather than SinglePart. Its
 * aggregate query walks ProjectCommit to ProjectBasicPart to that entity and eagerly loads the
 * ProjectType.
 */
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.ProjectModule.Nomenclatures.Models;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationProjectPart : Part<OrganizationProject>, IEntityIncludes<OrganizationProjectPart>
    {
        public IQueryable<OrganizationProjectPart> GetAggregateRootIncludes(IDbContext context) =>
        context.Set<OrganizationProjectPart>().AsQueryable().Include(t => t.Entity.ProjectCommit.ProjectBasicPart.Entity.ProjectType);
    }
}
