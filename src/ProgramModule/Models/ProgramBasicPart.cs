/*
 * Single part holding a commit's ProgramBasic; GetAggregateRootIncludes returns a query over all
 * such parts with their Entity eager-loaded, so callers can read part.Entity directly.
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
    public class ProgramBasicPart : SinglePart<ProgramBasic>, IEntityIncludes<ProgramBasicPart>
    {
        public IQueryable<ProgramBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProgramBasicPart>().AsQueryable().Include(t => t.Entity);
        }
    }
}
