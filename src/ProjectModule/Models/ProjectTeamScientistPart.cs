/*
 * Wraps a ProjectTeamScientist as one of the many team parts a commit can hold, using Part rather
 * than SinglePart, and loads only its entity when read as an aggregate root.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectTeamScientistPart : Part<ProjectTeamScientist>, IEntityIncludes<ProjectTeamScientistPart>
    {
        public IQueryable<ProjectTeamScientistPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProjectTeamScientistPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
