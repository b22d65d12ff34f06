// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Reflection;

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// Marks a property (usually a navigation) that updates from incoming values must leave alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SkipUpdateAttribute : Attribute
    {
        public static bool IsDeclared(PropertyInfo property)
        {
            return property.IsDefined(typeof(SkipUpdateAttribute), true);
        }
    }
}
