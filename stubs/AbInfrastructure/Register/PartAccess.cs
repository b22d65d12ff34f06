// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using System.Collections;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Reflection helpers over part types and the entities parts hold.
    /// </summary>
    internal static class PartAccess
    {
        /// <summary>
        /// True for a SinglePart&lt;T&gt; or Part&lt;T&gt; class.
        /// </summary>
        public static bool IsPartType(Type type)
        {
            return PartBase(type) != null;
        }

        /// <summary>
        /// The TEntity of a part type.
        /// </summary>
        public static Type EntityTypeOf(Type partType)
        {
            var partBase = PartBase(partType);
            if (partBase == null)
                throw new ArgumentException($"{partType.Name} is not a register part.");
            return partBase.GetGenericArguments()[0];
        }

        public static object GetEntity(object part)
        {
            return part.GetType().GetProperty(nameof(Part<Entity>.Entity)).GetValue(part, null);
        }

        /// <summary>
        /// The two-type-argument method definition of owner named name, closed over the part type
        /// and its entity type.
        /// </summary>
        public static MethodInfo ClosedOver(Type owner, string name, int parameterCount, Type partType)
        {
            var definition = owner.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(m => m.Name == name && m.IsGenericMethodDefinition
                             && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == parameterCount);
            return definition.MakeGenericMethod(partType, EntityTypeOf(partType));
        }

        public static object Invoke(MethodInfo method, params object[] arguments)
        {
            try
            {
                return method.Invoke(null, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Readies an entity received from a client to be added as a new row: no key, no
        /// references to other rows (they are linked through the key values), and the same for its
        /// child rows.
        /// </summary>
        public static void PrepareNew(object entity)
        {
            if (entity == null)
                return;
            if (entity is IEntity row)
                row.Id = 0;
            EntityService.ClearNavigationProperties(entity);
            foreach (var property in ChildCollections(entity))
            {
                if (property.GetValue(entity, null) is IEnumerable children)
                    foreach (var child in children)
                        PrepareNew(child);
            }
        }

        /// <summary>
        /// Loads the child rows of a tracked entity, and theirs, that were not loaded with it, so a
        /// copy of it is complete.
        /// </summary>
        public static void LoadChildren(object entity, IDbContext context)
        {
            if (entity == null)
                return;
            var entry = context.Entry(entity);
            foreach (var property in ChildCollections(entity))
            {
                if (entry.State != EntityState.Detached && entry.State != EntityState.Added)
                {
                    var collection = entry.Collection(property.Name);
                    if (!collection.IsLoaded)
                        collection.Load();
                }

                if (property.GetValue(entity, null) is IEnumerable children)
                    foreach (var child in children.Cast<object>().ToList())
                        LoadChildren(child, context);
            }
        }

        private static System.Collections.Generic.IEnumerable<PropertyInfo> ChildCollections(object entity)
        {
            return EntityProperties.All(EntityProperties.TypeOf(entity))
                .Where(p => !EntityProperties.IsNotMapped(p))
                .Where(p =>
                {
                    var element = EntityProperties.CollectionElement(p);
                    return element != null && typeof(IEntity).IsAssignableFrom(element);
                });
        }

        private static Type PartBase(Type type)
        {
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                if (current.IsGenericType)
                {
                    var definition = current.GetGenericTypeDefinition();
                    if (definition == typeof(SinglePart<>) || definition == typeof(Part<>))
                        return current;
                }
            }
            return null;
        }
    }
}
