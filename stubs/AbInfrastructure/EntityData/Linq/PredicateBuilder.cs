// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Linq.Expressions;

namespace AbInfrastructure.EntityData.Linq
{
    /// <summary>
    /// Builds filter expressions step by step. The parts are joined on one shared parameter
    /// (no Expression.Invoke), so LINQ to Entities can translate the result.
    /// </summary>
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            return e => true;
        }

        public static Expression<Func<T, bool>> False<T>()
        {
            return e => false;
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Combine(left, right, Expression.AndAlso);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Combine(left, right, Expression.OrElse);
        }

        /// <summary>
        /// Adds the condition that the selected text contains value.
        /// </summary>
        public static Expression<Func<T, bool>> AndStringContains<T>(this Expression<Func<T, bool>> left, Expression<Func<T, string>> selector, string value)
        {
            // The value is read from a closure, so EF sends it as a query parameter.
            Expression<Func<string>> valueExpression = () => value;
            var contains = Expression.Call(selector.Body, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) }),
                valueExpression.Body);
            return left.And(Expression.Lambda<Func<T, bool>>(contains, selector.Parameters));
        }

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right,
            Func<Expression, Expression, BinaryExpression> join)
        {
            var parameter = left.Parameters[0];
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(join(left.Body, rightBody), parameter);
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
