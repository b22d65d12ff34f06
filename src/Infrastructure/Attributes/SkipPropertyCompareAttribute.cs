/*
 * Marker attribute allowed only on properties; its static IsDeclared uses reflection to tell
 * whether a given property carries it.
 */
using System;
using System.Reflection;

namespace LanriZa.Infrastructure.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SkipPropertyCompareAttribute : Attribute
    {
        public static bool IsDeclared(PropertyInfo propertyInfo)
        {
            return propertyInfo.GetCustomAttribute(typeof(SkipPropertyCompareAttribute)) != null;
        }
    }
}
