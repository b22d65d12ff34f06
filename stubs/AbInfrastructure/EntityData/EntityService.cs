// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Works on an entity together with its child rows (its collections of entities). References
    /// to other rows are never followed: they are linked through their key values.
    /// </summary>
    public static class EntityService
    {
        /// <summary>
        /// A new, untracked copy with no key: values and child rows are copied (the children as
        /// new rows too), references are left for EF to link from the key values.
        /// </summary>
        public static object Clone(object entity)
        {
            if (entity == null)
                return null;

            var type = EntityProperties.TypeOf(entity);
            var copy = Activator.CreateInstance(type);
            foreach (var property in EntityProperties.All(type))
            {
                var value = property.GetValue(entity, null);
                if (EntityProperties.IsValue(property))
                {
                    property.SetValue(copy, value, null);
                }
                else if (IsChildCollection(property) && value != null)
                {
                    var children = NewList(property);
                    foreach (var child in (IEnumerable)value)
                        children.Add(Clone(child));
                    property.SetValue(copy, children, null);
                }
                else if (EntityProperties.IsReference(property))
                {
                    property.SetValue(copy, null, null);
                }
            }

            if (copy is IEntity row)
                row.Id = 0;
            return copy;
        }

        /// <summary>
        /// Sets every reference to another row to null, so that adding the entity inserts only its
        /// own row; the key values stay.
        /// </summary>
        public static void ClearNavigationProperties(object entity)
        {
            foreach (var property in EntityProperties.All(EntityProperties.TypeOf(entity)).Where(EntityProperties.IsReference))
                property.SetValue(entity, null, null);
        }

        /// <summary>
        /// Marks the entity and, through its collections, all its child rows for deletion. Saves
        /// at once only when saveDatabase is set; otherwise the caller's SaveChanges deletes them.
        /// </summary>
        public static void RemoveComplexEntity(this object entity, IDbContext context, bool saveDatabase = false)
        {
            if (entity == null)
                return;

            foreach (var property in EntityProperties.All(EntityProperties.TypeOf(entity)).Where(IsChildCollection))
            {
                var children = LoadedCollection(entity, property, context);
                if (children == null)
                    continue;
                foreach (var child in children.Cast<object>().ToList())
                    RemoveComplexEntity(child, context);
            }

            context.Set(EntityProperties.TypeOf(entity)).Remove(entity);
            if (saveDatabase)
                context.SaveChanges();
        }

        /// <summary>
        /// Copies the values of source onto the tracked target, except the key, the version and
        /// [SkipUpdate] properties. Child collections are brought in line with the source's: new
        /// children are added, known ones (same Id) updated the same way, missing ones deleted. A
        /// null source collection leaves the target's alone.
        /// </summary>
        public static void UpdateEntity<T>(this T target, T source, IDbContext context) where T : class
        {
            foreach (var property in EntityProperties.All(EntityProperties.TypeOf(target)))
            {
                if (SkipUpdateAttribute.IsDeclared(property)
                    || property.Name == nameof(IEntity.Id)
                    || property.Name == nameof(IConcurrency.Version))
                    continue;

                var value = property.GetValue(source, null);
                if (EntityProperties.IsValue(property))
                {
                    if (!Equals(property.GetValue(target, null), value))
                        property.SetValue(target, value, null);
                }
                else if (IsChildCollection(property) && value != null)
                {
                    UpdateCollection(target, property, (IEnumerable)value, context);
                }
            }
        }

        private static void UpdateCollection(object owner, PropertyInfo property, IEnumerable incoming, IDbContext context)
        {
            var current = LoadedCollection(owner, property, context);
            if (current == null)
            {
                current = NewList(property);
                property.SetValue(owner, current, null);
            }

            SyncCollection(current, EntityProperties.CollectionElement(property), incoming, context);
        }

        /// <summary>
        /// Brings the tracked collection current (an ICollection of elementType) in line with the
        /// incoming rows.
        /// </summary>
        internal static void SyncCollection(object current, Type elementType, IEnumerable incoming, IDbContext context)
        {
            var collection = new CollectionAdapter(current, elementType);
            var incomingItems = incoming.Cast<IEntity>().ToList();
            var currentItems = collection.Items.Cast<IEntity>().ToList();

            foreach (var item in currentItems.Where(c => !incomingItems.Any(i => i.Id != 0 && i.Id == c.Id)))
            {
                // Deleting the row first lets EF take it out of the owner's collection itself.
                RemoveComplexEntity(item, context);
                collection.Remove(item);
            }

            foreach (var item in incomingItems)
            {
                var existing = item.Id == 0 ? null : currentItems.FirstOrDefault(c => c.Id == item.Id);
                if (existing != null)
                {
                    UpdateEntity<object>(existing, item, context);
                }
                else
                {
                    // A new child, or one whose key belongs to no child of this owner: it is
                    // stored as a new row.
                    PrepareNew(item);
                    collection.Add(item);
                    context.Set(EntityProperties.TypeOf(item)).Add(item);
                }
            }
        }

        /// <summary>
        /// Clears the key and the references of a row about to be added, and of its children.
        /// </summary>
        private static void PrepareNew(object entity)
        {
            if (entity is IEntity row)
                row.Id = 0;
            ClearNavigationProperties(entity);
            foreach (var property in EntityProperties.All(EntityProperties.TypeOf(entity)).Where(IsChildCollection))
            {
                if (property.GetValue(entity, null) is IEnumerable children)
                    foreach (var child in children)
                        PrepareNew(child);
            }
        }

        private static bool IsChildCollection(PropertyInfo property)
        {
            var element = EntityProperties.CollectionElement(property);
            return element != null && typeof(IEntity).IsAssignableFrom(element) && !EntityProperties.IsNotMapped(property);
        }

        /// <summary>
        /// The collection's value, loaded from the database first when the owner is tracked and
        /// the collection was not loaded with it.
        /// </summary>
        private static IEnumerable LoadedCollection(object owner, PropertyInfo property, IDbContext context)
        {
            var entry = context.Entry(owner);
            if (entry.State != EntityState.Detached && entry.State != EntityState.Added)
            {
                var collectionEntry = entry.Collection(property.Name);
                if (!collectionEntry.IsLoaded)
                    collectionEntry.Load();
            }

            return (IEnumerable)property.GetValue(owner, null);
        }

        private static IList NewList(PropertyInfo property)
        {
            return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(EntityProperties.CollectionElement(property)));
        }

        /// <summary>
        /// Adds to and removes from an ICollection&lt;T&gt; known only at run time.
        /// </summary>
        private class CollectionAdapter
        {
            private readonly object collection;
            private readonly MethodInfo add;
            private readonly MethodInfo remove;

            public CollectionAdapter(object collection, Type elementType)
            {
                this.collection = collection;
                var collectionType = typeof(ICollection<>).MakeGenericType(elementType);
                add = collectionType.GetMethod("Add");
                remove = collectionType.GetMethod("Remove");
            }

            public IEnumerable Items => (IEnumerable)collection;

            public void Add(object item) => add.Invoke(collection, new[] { item });

            public void Remove(object item) => remove.Invoke(collection, new[] { item });
        }
    }
}
