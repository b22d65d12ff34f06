/*
 * Wraps ProjectFinancingInformation as the single financing part of a project commit; its
 * aggregate-root query loads only that entity, which has no mapped navigation properties to
 * include.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectFinancingInformationPart : SinglePart<ProjectFinancingInformation>, IEntityIncludes<ProjectFinancingInformationPart>
    {
        public IQueryable<ProjectFinancingInformationPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProjectFinancingInformationPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
