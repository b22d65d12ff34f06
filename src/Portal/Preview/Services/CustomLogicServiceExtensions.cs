using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Services;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// Part lookup for the preview services that receive CustomLogicService by injection.
    /// </summary>
    public static class CustomLogicServiceExtensions
    {
        /// <summary>
        /// The part of the commit that carries this initial part id, with its entity, or null.
        /// </summary>
        public static TPart GetPart<TPart, TEntity>(this CustomLogicService customLogicService, int initialPartId, int commitId, IDbContext context)
            where TPart : Part<TEntity>
            where TEntity : Entity
        {
            return CustomLogicService.GetActualPart<TPart, TEntity>(initialPartId, commitId, context);
        }
    }
}
