/*
 * Single part holding a scientist's basic data, with its own eager-loading query through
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
    /// The scientist basic part.
    /// </summary>
    public class ScientistBasicPart : SinglePart<ScientistBasic>, IEntityIncludes<ScientistBasicPart>
    {
        /// <summary>
        /// Индексиране на свързаните таблици.
        /// </summary>
        public IQueryable<ScientistBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Loads the gender, birth country, birth settlement and citizenship navigations with
            // the basic data. These four names also appear as nomenclature fields on
            // ScientistBasicDto.
            return
                context.Set<ScientistBasicPart>().AsQueryable().Include(t => t.Entity.Gender)
                    .Include(t => t.Entity.BirthPlaceCountry).Include(t => t.Entity.BirthPlaceSettlement)
                    .Include(t => t.Entity.Citizenship);
        }
    }
}
