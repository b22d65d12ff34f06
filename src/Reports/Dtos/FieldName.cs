using System;
using System.Linq.Expressions;

namespace LanriZa.Reports.Dtos
{
    /// <summary>
    /// The name of a property of T taken from an expression, so a rename of the property carries
    /// over to the places that use its name as text.
    /// </summary>
    public static class FieldName<T>
    {
        public static string Property<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
