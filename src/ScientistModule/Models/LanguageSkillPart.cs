/*
 * Collection part for a language skill that supplies its own eager-loading query through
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

    /// <summary>
    /// The language skill part.
    /// </summary>
    public class LanguageSkillPart : Part<LanguageSkill>, IEntityIncludes<LanguageSkillPart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<LanguageSkillPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Starts from the whole LanguageSkillPart set and eagerly loads the language and the
            // reading, writing and speaking navigations in the same query. A navigation left out
            // here is not filled by this query.
            return
                context.Set<LanguageSkillPart>().AsQueryable().Include(t => t.Entity.Language).Include(t => t.Entity.Reading)
                    .Include(t => t.Entity.Writing).Include(t => t.Entity.Speaking);
        }
    }
}
