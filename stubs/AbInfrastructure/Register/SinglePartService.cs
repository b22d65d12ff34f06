// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Copies and drops single parts when a whole commit is opened or cancelled. The overloads
    /// with one type argument find the entity type from the part type.
    /// </summary>
    public static class SinglePartService
    {
        /// <summary>
        /// An unchanged copy of the part for a new commit: it points at the same entity. An erased
        /// or missing part gives null, so the new commit has no such section.
        /// </summary>
        public static TPart StartModification<TPart, TEntity>(this TPart part)
            where TPart : SinglePart<TEntity>, new()
            where TEntity : Entity
        {
            if (part == null || part.State == PartState.Deleted)
                return null;

            return new TPart
            {
                EntityId = part.EntityId,
                Entity = part.Entity,
                State = PartState.Unchanged
            };
        }

        public static TPart StartModification<TPart>(this TPart part)
            where TPart : class, new()
        {
            if (part == null)
                return null;
            var method = PartAccess.ClosedOver(typeof(SinglePartService), nameof(StartModification), 1, typeof(TPart));
            return (TPart)PartAccess.Invoke(method, part);
        }

        /// <summary>
        /// Drops the part of a cancelled commit. Its entity goes too unless another part still
        /// points at it (an unchanged copy shares the previous version's entity).
        /// </summary>
        public static void CancelModification<TPart, TEntity>(TPart part, IDbContext context)
            where TPart : SinglePart<TEntity>
            where TEntity : Entity
        {
            if (part == null)
                return;

            var partId = part.Id;
            var entityId = part.EntityId;
            var entity = part.Entity ?? context.Set<TEntity>().Find(entityId);
            var shared = context.Set<TPart>().Any(p => p.EntityId == entityId && p.Id != partId);

            context.Set<TPart>().Remove(part);
            if (!shared && entity != null)
                EntityService.RemoveComplexEntity(entity, context);
        }

        public static void CancelModification<TPart>(TPart part, IDbContext context)
            where TPart : class
        {
            if (part == null)
                return;
            var method = PartAccess.ClosedOver(typeof(SinglePartService), nameof(CancelModification), 2, typeof(TPart));
            PartAccess.Invoke(method, part, context);
        }
    }
}
