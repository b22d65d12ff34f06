/*
 * Holds the author data of a result and wraps it in a part that a commit references.
 * GetAggregateRootIncludes returns the parts with their ResultAuthor entity eagerly loaded through
 * Entity Framework's Include.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ResultModule.Models
{
    public class ResultAuthor : Entity
    {
        public int? AuthorsCount { get; set; }
                
        public string AuthorsNames { get; set; }

        public string AuthorsNamesAlt { get; set; }
    }

    public class ResultAuthorPart : SinglePart<ResultAuthor>, IEntityIncludes<ResultAuthorPart>
    {
        public IQueryable<ResultAuthorPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ResultAuthorPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
