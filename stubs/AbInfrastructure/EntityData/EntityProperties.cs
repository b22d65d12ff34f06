// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Sorts an entity's public properties into values, references to other rows and collections
    /// of child rows.
    /// </summary>
    internal static class EntityProperties
    {
        /// <summary>
        /// The entity's own class, also when EF handed out a proxy of it.
        /// </summary>
        public static Type TypeOf(object entity)
        {
            return ObjectContext.GetObjectType(entity.GetType());
        }

        public static IEnumerable<PropertyInfo> All(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        /// <summary>
        /// Numbers, text, dates, enums, byte arrays and their nullable forms.
        /// </summary>
        public static bool IsValue(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return type.IsValueType || type == typeof(string) || type == typeof(byte[]);
        }

        /// <summary>
        /// The element type when the property is a collection of rows, else null.
        /// </summary>
        public static Type CollectionElement(PropertyInfo property)
        {
            var type = property.PropertyType;
            if (type == typeof(string) || !type.IsGenericType)
                return null;
            var element = type.GetGenericArguments()[0];
            var collection = typeof(ICollection<>).MakeGenericType(element);
            return type.GetGenericArguments().Length == 1 && collection.IsAssignableFrom(type) && element.IsClass && element != typeof(string)
                ? element
                : null;
        }

        public static bool IsReference(PropertyInfo property)
        {
            return !IsValue(property) && CollectionElement(property) == null;
        }

        public static bool IsNotMapped(PropertyInfo property)
        {
            return property.IsDefined(typeof(NotMappedAttribute), true);
        }
    }
}
