/*
 * Collection part for a scientist's academic rank that supplies its own eager-loading query
 * through IEntityIncludes.
 */
namespace LanriZa.ScientistModule.Models
{
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;

    using AbInfrastructure.EntityData;
    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;

    using Nomenclatures.Models;

    /// <summary>
    /// The scientist academic rank part.
    /// </summary>
    public class ScientistAcademicRankPart : Part<ScientistAcademicRank>, IEntityIncludes<ScientistAcademicRankPart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<ScientistAcademicRankPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Eagerly loads the country, academic rank and research area navigations of each rank
            // entry in the same query as the parts, so showing a rank needs no separate query for
            // these three.
            return
                context.Set<ScientistAcademicRankPart>().AsQueryable().Include(t => t.Entity.Country)
                    .Include(t => t.Entity.AcademicRank).Include(t => t.Entity.ResearchArea);
        }
    }
}
