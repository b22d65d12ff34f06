/*
 * Holds a named data item of a result, with an Alt name, and the part that wraps it for a commit;
 * GetAggregateRootIncludes returns parts with the ResultData entity loaded.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ResultModule.Models
{
    public class ResultData : Entity
    {
        public string Name { get; set; }
        public string NameAlt { get; set; }
    }

    public class ResultDataPart : SinglePart<ResultData>, IEntityIncludes<ResultDataPart>
    {
        public IQueryable<ResultDataPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ResultDataPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
