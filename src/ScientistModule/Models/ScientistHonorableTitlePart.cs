/*
 * Collection part for an honorable title entry, with its own eager-loading query through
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
    ///   The scientist honorable title part.
    /// </summary>
    public class ScientistHonorableTitlePart : Part<ScientistHonorableTitle>, IEntityIncludes<ScientistHonorableTitlePart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<ScientistHonorableTitlePart> GetAggregateRootIncludes(IDbContext context)
        {
            // Only the HonorableTitle nomenclature is included, because the other fields of
            // ScientistHonorableTitle are plain values: a date and two organization names.
            return context.Set<ScientistHonorableTitlePart>().AsQueryable().Include(t => t.Entity.HonorableTitle);
        }
    }
}
