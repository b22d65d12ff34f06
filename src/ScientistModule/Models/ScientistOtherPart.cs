/*
 * Single part holding a scientist's other data, with its own eager-loading query through
 * IEntityIncludes.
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
    /// The scientist other part.
    /// </summary>
    public class ScientistOtherPart : SinglePart<ScientistOther>, IEntityIncludes<ScientistOtherPart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<ScientistOtherPart> GetAggregateRootIncludes(IDbContext context)
        {
            // The Include with Select loads the ScientistOtherResearchAreas collection and, for
            // each item, its ResearchArea navigation, so both levels arrive in one query.
            return
                context.Set<ScientistOtherPart>().AsQueryable().Include(t => t.Entity.ScientistOtherResearchAreas.Select(s => s.ResearchArea));
        }
    }
}
