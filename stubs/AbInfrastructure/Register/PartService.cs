// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System.Collections.Generic;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Copies and drops the entries of a part collection when a whole commit is opened or
    /// cancelled. The overloads with one type argument find the entity type from the part type.
    /// </summary>
    public static class PartService
    {
        /// <summary>
        /// Unchanged copies of the entries for a new commit: each points at the same entity and
        /// keeps the entry's InitialPartId. Erased entries are not carried over.
        /// </summary>
        public static ICollection<TPart> StartModification<TPart, TEntity>(this ICollection<TPart> parts)
            where TPart : Part<TEntity>, new()
            where TEntity : Entity
        {
            var copies = new List<TPart>();
            if (parts == null)
                return copies;

            foreach (var part in parts.Where(p => p.State != PartState.Deleted))
            {
                copies.Add(new TPart
                {
                    EntityId = part.EntityId,
                    Entity = part.Entity,
                    State = PartState.Unchanged,
                    InitialPartId = part.InitialPartId ?? part.Id
                });
            }

            return copies;
        }

        public static ICollection<TPart> StartModification<TPart>(this ICollection<TPart> parts)
            where TPart : class, new()
        {
            var method = PartAccess.ClosedOver(typeof(PartService), nameof(StartModification), 1, typeof(TPart));
            return (ICollection<TPart>)PartAccess.Invoke(method, parts);
        }

        /// <summary>
        /// Drops the entries of a cancelled commit. An entry's entity goes too unless another entry
        /// still points at it.
        /// </summary>
        public static void CancelModification<TPart, TEntity>(ICollection<TPart> parts, IDbContext context)
            where TPart : Part<TEntity>
            where TEntity : Entity
        {
            if (parts == null)
                return;

            foreach (var part in parts.ToList())
            {
                var partId = part.Id;
                var entityId = part.EntityId;
                var entity = part.Entity ?? context.Set<TEntity>().Find(entityId);
                var shared = context.Set<TPart>().Any(p => p.EntityId == entityId && p.Id != partId);

                context.Set<TPart>().Remove(part);
                if (!shared && entity != null)
                    EntityService.RemoveComplexEntity(entity, context);
            }
        }

        public static void CancelModification<TPart>(ICollection<TPart> parts, IDbContext context)
            where TPart : class
        {
            var method = PartAccess.ClosedOver(typeof(PartService), nameof(CancelModification), 2, typeof(TPart));
            PartAccess.Invoke(method, parts, context);
        }
    }
}
