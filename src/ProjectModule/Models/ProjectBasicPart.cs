/*
 * Wraps a ProjectBasic as the single-entity basic part of a project commit and supplies the eager
 * loading used when it is read as an aggregate root.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Lots.ProjectModule.Models;
using LanriZa.Nomenclatures.Models;
using LanriZa.ProjectModule.Nomenclatures.Models;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectBasicPart : SinglePart<ProjectBasic>, IEntityIncludes<ProjectBasicPart>
    {
        public IQueryable<ProjectBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Loads the project type and, through each research area link, its ResearchArea, so
            // both come back in the same query.
            return context.Set<ProjectBasicPart>().AsQueryable()
                .Include(t => t.Entity.ProjectType)
                .Include(t => t.Entity.ProjectResearchAreas.Select(s => s.ResearchArea));
        }
    }
}
