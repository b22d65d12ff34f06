/*
 * Collection part for a publication that supplies its own eager-loading query through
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
    /// The publication part.
    /// </summary>
    public class PublicationPart : Part<Publication>, IEntityIncludes<PublicationPart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<PublicationPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Eagerly loads each publication's type and language with its part, so callers of this
            // query get both navigations without further loading. Anything not listed is not
            // loaded here.
            return context.Set<PublicationPart>().AsQueryable().Include(t => t.Entity.Type).Include(t => t.Entity.Language);
        }
    }
}
