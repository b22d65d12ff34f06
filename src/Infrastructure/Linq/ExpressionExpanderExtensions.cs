using System;
using System.Linq.Expressions;
using System.Reflection;

namespace LanriZa.Infrastructure.Linq
{
    public static class ExpressionExpanderExtensions
    {
        /// <summary>
        /// Expands the expression by replacing any captured variables passed by closure with constant values.
        /// </summary>
        public static Expression<F> Expand<F>(this Expression<F> expr)
        {
            var newExpr = (Expression<F>)new ExpressionExpander().Visit(expr);
            return newExpr;
        }

        /// <summary>
        /// Expands the expression by replacing any captured variables passed by closure with constant values.
        /// </summary>
        public static Expression Expand(this Expression expr)
        {
            return new ExpressionExpander().Visit(expr);
        }
    }

    /// <summary>
    /// ExpressionVisitor that rebuilds an expression tree, replacing any captured variable with a constant value.
    /// </summary>
    internal class ExpressionExpander : ExpressionVisitor
    {
        internal ExpressionExpander()
        {
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            // Only a Compile call on a field access is rewritten. The whole call is replaced by
            // the expression tree stored in that field, so a query provider gets a tree instead of
            // a delegate.
            if (m.Method.Name == "Compile" && m.Object is MemberExpression)
            {
                var input = (MemberExpression)m.Object;
                var expr = TransformExpr(input);
                // An unchanged reference means no rewrite applied, so the call is visited as
                // usual.
                if (expr != input)
                {
                    return expr;
                }
            }
            return base.VisitMethodCall(m);
        }

        private Expression TransformExpr(MemberExpression input)
        {
            if (input == null)
                return input;
            // Captured variables live as fields on nested private types whose names start with
            // "<>". Any other member access is left as it is.
            if (!(input.Member is FieldInfo) || !input.Member.ReflectedType.IsNestedPrivate ||
                !input.Member.ReflectedType.Name.StartsWith("<>"))
                return input;
            // The field can be read now only when it is accessed on a constant instance. A null
            // instance or one of another type keeps the access.
            if (input.Expression is ConstantExpression)
            {
                var value = (((ConstantExpression)input.Expression).Value);
                if (value == null)
                    return input;
                var type = value.GetType();
                if (!type.IsNestedPrivate || !type.Name.StartsWith("<>"))
                    return input;

                var fieldValue = ((FieldInfo)input.Member).GetValue(value);
                if (fieldValue is Expression)
                {
                    // The inlined tree is visited again, so captured expressions nested inside it
                    // are expanded too.
                    return Visit((Expression)fieldValue);
                }
            }
            return input;
        }
    }
}
