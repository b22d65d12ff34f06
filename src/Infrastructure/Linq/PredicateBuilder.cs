using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LanriZa.Infrastructure.Linq
{
    /// <summary>
    /// Builds filter predicates for the register searches. Every step reuses the parameter of the
    /// predicate it extends (no Expression.Invoke), so Entity Framework can translate the result.
    /// </summary>
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            return e => true;
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = left.Parameters[0];
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, rightBody), parameter);
        }

        /// <summary>
        /// Adds the condition that the selected value equals value. Both sides are compared as
        /// nullable, so a plain or a nullable property can be matched against an optional value.
        /// </summary>
        public static Expression<Func<T, bool>> AndEquals<T, TValue>(this Expression<Func<T, bool>> left, Expression<Func<T, TValue?>> selector, TValue? value)
            where TValue : struct
        {
            // Read from a closure, so the value goes to the database as a parameter.
            Expression<Func<TValue?>> valueExpression = () => value;
            var equals = Expression.Equal(selector.Body, valueExpression.Body);
            return left.And(Expression.Lambda<Func<T, bool>>(equals, selector.Parameters));
        }

        /// <summary>
        /// Adds the condition that the selected text contains value.
        /// </summary>
        public static Expression<Func<T, bool>> AndStringContains<T>(this Expression<Func<T, bool>> left, Expression<Func<T, string>> selector, string value)
        {
            return left.And(Expression.Lambda<Func<T, bool>>(Contains(selector.Body, value), selector.Parameters));
        }

        /// <summary>
        /// Adds the condition that at least one of the selected texts contains value.
        /// </summary>
        public static Expression<Func<T, bool>> AndOrStringContains<T>(this Expression<Func<T, bool>> left, IEnumerable<Expression<Func<T, string>>> selectors, string value)
        {
            return left.And(AnyContains(selectors, value));
        }

        /// <summary>
        /// Splits value into words and adds, for each word, the condition that at least one of the
        /// selected texts contains it; so "Ivan Petrov" matches a name held as "Petrov, Ivan".
        /// </summary>
        public static Expression<Func<T, bool>> AndOrStringContainsSeparate<T>(this Expression<Func<T, bool>> left, IEnumerable<Expression<Func<T, string>>> selectors, string value)
        {
            var words = value.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var word in words)
            {
                left = left.And(AnyContains(selectors, word));
            }

            return left;
        }

        private static Expression<Func<T, bool>> AnyContains<T>(IEnumerable<Expression<Func<T, string>>> selectors, string value)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            Expression body = null;

            foreach (var selector in selectors)
            {
                var text = new ParameterReplacer(selector.Parameters[0], parameter).Visit(selector.Body);
                var contains = Contains(text, value);
                body = body == null ? contains : Expression.OrElse(body, contains);
            }

            return Expression.Lambda<Func<T, bool>>(body ?? Expression.Constant(true), parameter);
        }

        private static Expression Contains(Expression text, string value)
        {
            Expression<Func<string>> valueExpression = () => value;
            return Expression.Call(text, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) }), valueExpression.Body);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression from;
            private readonly ParameterExpression to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                this.from = from;
                this.to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == from ? to : base.VisitParameter(node);
            }
        }
    }
}
