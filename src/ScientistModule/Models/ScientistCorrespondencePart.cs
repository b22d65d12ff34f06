/*
 * Single part holding a scientist's correspondence address, with its own eager-loading query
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

    /// <summary>
    /// The scientist correspondence part.
    /// </summary>
    public class ScientistCorrespondencePart : SinglePart<ScientistCorrespondence>, IEntityIncludes<ScientistCorrespondencePart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<ScientistCorrespondencePart> GetAggregateRootIncludes(IDbContext context)
        {
            // Loads the country, district, municipality and settlement with the part, matching the
            // four nomenclature navigations that ScientistCorrespondence declares. The foreign
            // settlement fields are plain text and need no include.
            return
                context.Set<ScientistCorrespondencePart>().AsQueryable().Include(t => t.Entity.Country)
                    .Include(t => t.Entity.District).Include(t => t.Entity.Municipality)
                    .Include(t => t.Entity.Settlement);
        }
    }
}
