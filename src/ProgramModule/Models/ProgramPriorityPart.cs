/*
 * Part holding one ProgramPriority; a commit can have many of these, linked by CommitId.
 * GetAggregateRootIncludes queries all of them with their Entity eager-loaded.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Integrations.EmsIntegration;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData;
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.EntityData.Models;
using System.Web.Hosting;

namespace LanriZa.ProgramModule.Models
{
    public class ProgramPriorityPart : Part<ProgramPriority>, IEntityIncludes<ProgramPriorityPart>
    {
        public IQueryable<ProgramPriorityPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProgramPriorityPart>().AsQueryable().Include(t => t.Entity);
        }
    }
}
