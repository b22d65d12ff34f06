/*
 * Marker attribute; IsDeclared uses reflection to tell whether a given property carries it.
 */
using System;
using System.Reflection;

namespace LanriZa.Infrastructure.Attributes
{
    public class NomenclatureIdAttribute : Attribute
    {
        public static bool IsDeclared(PropertyInfo propertyInfo)
        {
            return propertyInfo.GetCustomAttribute(typeof(NomenclatureIdAttribute)) != null;
        }
    }
}
