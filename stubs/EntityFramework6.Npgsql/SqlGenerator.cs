// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): turns the
// command trees EF hands a provider (queries, inserts, updates, deletes) into PostgreSQL text.
//
// A relational node becomes a SELECT under construction (Select) plus the shape of its element:
// which SQL expression stands for each property path of the element. Filters, projections, sorts,
// paging and grouping are added to the same SELECT while that keeps the meaning; otherwise the
// SELECT so far is wrapped as a subquery and the work goes on over its columns.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace EntityFramework6.Npgsql
{
    /// <summary>The SQL standing for a value: one expression, or a row of named members.</summary>
    internal abstract class Shape
    {
    }

    internal sealed class Leaf : Shape
    {
        public Leaf(string sql, bool isColumn = false)
        {
            Sql = sql;
            IsColumn = isColumn;
        }

        public string Sql { get; }

        /// <summary>A plain column reference (stays right when moved to the nullable side of an outer join).</summary>
        public bool IsColumn { get; }
    }

    internal sealed class Row : Shape
    {
        public List<KeyValuePair<string, Shape>> Members { get; } = new List<KeyValuePair<string, Shape>>();

        public Row Add(string name, Shape value)
        {
            Members.Add(new KeyValuePair<string, Shape>(name, value));
            return this;
        }

        public Shape Get(string name)
        {
            foreach (var member in Members)
            {
                if (member.Key == name)
                {
                    return member.Value;
                }
            }

            throw new InvalidOperationException("The row has no member " + name);
        }
    }

    /// <summary>A SELECT under construction.</summary>
    internal sealed class Select
    {
        public string From;
        public bool FromIsJoin;
        public readonly List<string> Where = new List<string>();
        public readonly List<string> GroupBy = new List<string>();
        public bool Grouped;
        public List<string> OrderBy = new List<string>();
        public string Offset;
        public string Limit;
        public bool WithTies;
        public bool Distinct;

        public bool IsPlain => Where.Count == 0 && !Grouped && OrderBy.Count == 0 && Offset == null && Limit == null && !Distinct;
    }

    internal sealed class Rel
    {
        public Rel(Select select, Shape element)
        {
            Select = select;
            Element = element;
        }

        public Select Select { get; }
        public Shape Element { get; }
    }

    internal sealed class SqlGenerator : DbExpressionVisitor<Shape>
    {
        private readonly List<KeyValuePair<string, Shape>> scope = new List<KeyValuePair<string, Shape>>();
        private readonly bool constantsAsParameters;
        private int aliasCount;

        private SqlGenerator(bool constantsAsParameters)
        {
            this.constantsAsParameters = constantsAsParameters;
        }

        /// <summary>Parameters made from the constants of a modification command.</summary>
        public List<NpgsqlParameter> Parameters { get; } = new List<NpgsqlParameter>();

        public static string Generate(DbCommandTree tree, out List<NpgsqlParameter> parameters)
        {
            SqlGenerator generator;
            string sql;
            switch (tree)
            {
                case DbQueryCommandTree query:
                    generator = new SqlGenerator(false);
                    sql = generator.Query(query.Query);
                    break;
                case DbInsertCommandTree insert:
                    generator = new SqlGenerator(true);
                    sql = generator.Insert(insert);
                    break;
                case DbUpdateCommandTree update:
                    generator = new SqlGenerator(true);
                    sql = generator.Update(update);
                    break;
                case DbDeleteCommandTree delete:
                    generator = new SqlGenerator(true);
                    sql = generator.Delete(delete);
                    break;
                default:
                    throw new NotSupportedException("Command trees of kind " + tree.CommandTreeKind + " are not supported.");
            }

            parameters = generator.Parameters;
            return sql;
        }

        #region Commands

        private string Query(DbExpression query)
        {
            if (query.ResultType.EdmType is CollectionType)
            {
                var rel = Relation(query);
                return Render(rel.Select, rel.Element, out _);
            }

            return Render(new Select(), query.Accept(this), out _);
        }

        private string Insert(DbInsertCommandTree tree)
        {
            var sb = new StringBuilder("INSERT INTO ").Append(Table(tree.Target));
            PushTarget(tree.Target);
            var columns = new List<string>();
            var values = new List<string>();
            foreach (DbSetClause clause in tree.SetClauses)
            {
                columns.Add(Column(clause.Property));
                values.Add(SetValue(clause));
            }

            if (columns.Count == 0)
            {
                sb.Append(" DEFAULT VALUES");
            }
            else
            {
                sb.Append(" (").Append(string.Join(", ", columns)).Append(") VALUES (").Append(string.Join(", ", values)).Append(")");
            }

            Returning(sb, tree.Returning);
            Pop();
            return sb.ToString();
        }

        private string Update(DbUpdateCommandTree tree)
        {
            var sb = new StringBuilder("UPDATE ").Append(Table(tree.Target)).Append(" SET ");
            PushTarget(tree.Target);
            var sets = new List<string>();
            foreach (DbSetClause clause in tree.SetClauses)
            {
                sets.Add(Column(clause.Property) + " = " + SetValue(clause));
            }

            if (sets.Count == 0)
            {
                // Nothing to change (e.g. only server values to read back): touch the first key column so
                // the statement still reports the row it matched.
                var key = SqlNames.Quote(((EntityType)tree.Target.VariableType.EdmType).KeyMembers[0].Name);
                sets.Add(key + " = " + key);
            }

            sb.Append(string.Join(", ", sets));
            sb.Append(" WHERE ").Append(Sql(tree.Predicate));
            Returning(sb, tree.Returning);
            Pop();
            return sb.ToString();
        }

        private string Delete(DbDeleteCommandTree tree)
        {
            var sb = new StringBuilder("DELETE FROM ").Append(Table(tree.Target));
            PushTarget(tree.Target);
            sb.Append(" WHERE ").Append(Sql(tree.Predicate));
            Pop();
            return sb.ToString();
        }

        private static string Table(DbExpressionBinding target)
        {
            return TableName(((DbScanExpression)target.Expression).Target);
        }

        private void PushTarget(DbExpressionBinding target)
        {
            var row = new Row();
            foreach (var property in ((StructuralType)target.VariableType.EdmType).Members.OfType<EdmProperty>())
            {
                row.Add(property.Name, new Leaf(SqlNames.Quote(property.Name), true));
            }

            Push(target.VariableName, row);
        }

        private static string Column(DbExpression property)
        {
            return SqlNames.Quote(((DbPropertyExpression)property).Property.Name);
        }

        private string SetValue(DbSetClause clause)
        {
            if (clause.Value is DbConstantExpression constant)
            {
                var property = (EdmProperty)((DbPropertyExpression)clause.Property).Property;
                return AddParameter(constant.Value, property.TypeUsage);
            }

            return Sql(clause.Value);
        }

        private void Returning(StringBuilder sb, DbExpression returning)
        {
            if (returning == null)
            {
                return;
            }

            var leaves = new List<KeyValuePair<string, Leaf>>();
            Flatten(returning.Accept(this), null, leaves);
            sb.Append(" RETURNING ").Append(string.Join(", ", leaves.Select(l => l.Value.Sql + " AS \"" + l.Key.Replace("\"", "\"\"") + "\"")));
        }

        private string AddParameter(object value, TypeUsage type)
        {
            var parameter = new NpgsqlParameter("p" + Parameters.Count, NpgsqlServices.DbType(type))
            {
                Value = NpgsqlServices.ParameterValue(value)
            };
            Parameters.Add(parameter);
            return "@" + parameter.ParameterName;
        }

        #endregion

        #region Relational nodes

        private Rel Relation(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Scan:
                    return Scan((DbScanExpression)e);
                case DbExpressionKind.Filter:
                    return Filter((DbFilterExpression)e);
                case DbExpressionKind.Project:
                    return Project((DbProjectExpression)e);
                case DbExpressionKind.Sort:
                    return Sort((DbSortExpression)e);
                case DbExpressionKind.Skip:
                    return Skip((DbSkipExpression)e);
                case DbExpressionKind.Limit:
                    return Limit((DbLimitExpression)e);
                case DbExpressionKind.Distinct:
                    return Distinct((DbDistinctExpression)e);
                case DbExpressionKind.GroupBy:
                    return GroupBy((DbGroupByExpression)e);
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.FullOuterJoin:
                    return Join((DbJoinExpression)e);
                case DbExpressionKind.CrossJoin:
                    return CrossJoin((DbCrossJoinExpression)e);
                case DbExpressionKind.CrossApply:
                case DbExpressionKind.OuterApply:
                    return Apply((DbApplyExpression)e);
                case DbExpressionKind.UnionAll:
                    return SetOperation((DbBinaryExpression)e, "UNION ALL");
                case DbExpressionKind.Intersect:
                    return SetOperation((DbBinaryExpression)e, "INTERSECT");
                case DbExpressionKind.Except:
                    return SetOperation((DbBinaryExpression)e, "EXCEPT");
                case DbExpressionKind.NewInstance:
                    return CollectionConstructor((DbNewInstanceExpression)e);
                default:
                    throw new NotSupportedException("The relational expression " + e.ExpressionKind + " is not supported.");
            }
        }

        private Rel Scan(DbScanExpression scan)
        {
            var alias = NewAlias("e");
            var row = new Row();
            foreach (var property in scan.Target.ElementType.Members.OfType<EdmProperty>())
            {
                row.Add(property.Name, new Leaf(alias + "." + SqlNames.Quote(property.Name), true));
            }

            return new Rel(new Select { From = TableName(scan.Target) + " AS " + alias }, row);
        }

        private Rel Filter(DbFilterExpression filter)
        {
            var rel = Relation(filter.Input.Expression);
            var s = rel.Select;
            if (s.Limit != null || s.Offset != null || s.Distinct || s.Grouped)
            {
                rel = Wrap(rel);
            }

            Push(filter.Input.VariableName, rel.Element);
            rel.Select.Where.Add(Sql(filter.Predicate));
            Pop();
            return rel;
        }

        private Rel Project(DbProjectExpression project)
        {
            var rel = Relation(project.Input.Expression);
            if (rel.Select.Distinct)
            {
                rel = Wrap(rel);
            }

            Push(project.Input.VariableName, rel.Element);
            var element = project.Projection.Accept(this);
            Pop();
            return new Rel(rel.Select, element);
        }

        private Rel Sort(DbSortExpression sort)
        {
            var rel = Relation(sort.Input.Expression);
            var s = rel.Select;
            if (s.Limit != null || s.Offset != null || s.Distinct)
            {
                rel = Wrap(rel);
            }

            Push(sort.Input.VariableName, rel.Element);
            rel.Select.OrderBy = SortKeys(sort.SortOrder);
            Pop();
            return rel;
        }

        private Rel Skip(DbSkipExpression skip)
        {
            var rel = Relation(skip.Input.Expression);
            var s = rel.Select;
            if (s.Limit != null || s.Offset != null || s.Distinct)
            {
                rel = Wrap(rel);
            }

            Push(skip.Input.VariableName, rel.Element);
            rel.Select.OrderBy = SortKeys(skip.SortOrder);
            Pop();
            rel.Select.Offset = Sql(skip.Count);
            return rel;
        }

        private Rel Limit(DbLimitExpression limit)
        {
            var rel = Relation(limit.Argument);
            if (rel.Select.Limit != null || rel.Select.Distinct)
            {
                rel = Wrap(rel);
            }

            rel.Select.Limit = Sql(limit.Limit);
            rel.Select.WithTies = limit.WithTies;
            return rel;
        }

        private Rel Distinct(DbDistinctExpression distinct)
        {
            var rel = Relation(distinct.Argument);
            if (rel.Select.Limit != null || rel.Select.Offset != null)
            {
                rel = Wrap(rel);
            }

            rel.Select.OrderBy.Clear();
            rel.Select.Distinct = true;
            return Wrap(rel);
        }

        private Rel GroupBy(DbGroupByExpression group)
        {
            var rel = Relation(group.Input.Expression);
            var s = rel.Select;
            if (s.Limit != null || s.Offset != null || s.Distinct || s.Grouped)
            {
                rel = Wrap(rel);
            }

            s = rel.Select;
            s.OrderBy.Clear();
            s.Grouped = true;
            var resultRow = (RowType)((CollectionType)group.ResultType.EdmType).TypeUsage.EdmType;
            var element = new Row();
            Push(group.Input.VariableName, rel.Element);
            Push(group.Input.GroupVariableName, rel.Element);
            var index = 0;
            foreach (var key in group.Keys)
            {
                var shape = key.Accept(this);
                var leaves = new List<KeyValuePair<string, Leaf>>();
                Flatten(shape, null, leaves);
                foreach (var leaf in leaves)
                {
                    // A bare literal in GROUP BY would mean an output column position: cast it.
                    s.GroupBy.Add(key is DbConstantExpression || key is DbNullExpression
                        ? "CAST(" + leaf.Value.Sql + " AS " + CastType(key.ResultType) + ")"
                        : leaf.Value.Sql);
                }

                element.Add(resultRow.Properties[index++].Name, shape);
            }

            foreach (var aggregate in group.Aggregates)
            {
                if (!(aggregate is DbFunctionAggregate function))
                {
                    throw new NotSupportedException("Group aggregates are not supported.");
                }

                var sql = Aggregate(function.Function, function.Arguments.Select(Sql).ToList(), function.Distinct, function.ResultType);
                element.Add(resultRow.Properties[index++].Name, new Leaf(sql));
            }

            Pop();
            Pop();
            return new Rel(s, element);
        }

        private Rel Join(DbJoinExpression join)
        {
            var kind = join.ExpressionKind;
            var left = FromItem(Relation(join.Left.Expression), kind == DbExpressionKind.FullOuterJoin, out var leftShape);
            var right = FromItem(Relation(join.Right.Expression), kind != DbExpressionKind.InnerJoin, out var rightShape);
            Push(join.Left.VariableName, leftShape);
            Push(join.Right.VariableName, rightShape);
            var condition = Sql(join.JoinCondition);
            Pop();
            Pop();
            var keyword = kind == DbExpressionKind.InnerJoin ? " INNER JOIN "
                : kind == DbExpressionKind.LeftOuterJoin ? " LEFT OUTER JOIN " : " FULL OUTER JOIN ";
            var select = new Select { From = left + keyword + right + " ON " + condition, FromIsJoin = true };
            return new Rel(select, new Row().Add(join.Left.VariableName, leftShape).Add(join.Right.VariableName, rightShape));
        }

        private Rel CrossJoin(DbCrossJoinExpression join)
        {
            var items = new List<string>();
            var element = new Row();
            foreach (var input in join.Inputs)
            {
                items.Add(FromItem(Relation(input.Expression), false, out var shape));
                element.Add(input.VariableName, shape);
            }

            return new Rel(new Select { From = string.Join(" CROSS JOIN ", items), FromIsJoin = true }, element);
        }

        private Rel Apply(DbApplyExpression apply)
        {
            var input = FromItem(Relation(apply.Input.Expression), false, out var inputShape);
            Push(apply.Input.VariableName, inputShape);
            var applied = Wrap(Relation(apply.Apply.Expression));
            Pop();
            var from = apply.ExpressionKind == DbExpressionKind.CrossApply
                ? input + " CROSS JOIN LATERAL " + applied.Select.From
                : input + " LEFT OUTER JOIN LATERAL " + applied.Select.From + " ON TRUE";
            return new Rel(new Select { From = from, FromIsJoin = true },
                new Row().Add(apply.Input.VariableName, inputShape).Add(apply.Apply.VariableName, applied.Element));
        }

        private Rel SetOperation(DbBinaryExpression e, string op)
        {
            var left = Relation(e.Left);
            var right = Relation(e.Right);
            var leftSql = Render(left.Select, left.Element, out var names);
            var rightSql = Render(right.Select, right.Element, out _, names);
            var alias = NewAlias("u");
            var index = 0;
            return new Rel(new Select { From = "((" + leftSql + ") " + op + " (" + rightSql + ")) AS " + alias },
                Rebind(left.Element, alias, names, ref index));
        }

        private Rel CollectionConstructor(DbNewInstanceExpression e)
        {
            if (!(e.ResultType.EdmType is CollectionType collection))
            {
                throw new NotSupportedException("Only collection constructors can stand as a relation.");
            }

            var alias = NewAlias("u");
            List<string> names = null;
            var parts = new List<string>();
            Shape first = null;
            foreach (var argument in e.Arguments)
            {
                var shape = argument.Accept(this);
                first = first ?? shape;
                parts.Add(Render(new Select(), shape, out var partNames, names));
                names = names ?? partNames;
            }

            if (first == null)
            {
                first = NullShape(collection.TypeUsage);
                parts.Add(Render(new Select { Where = { "FALSE" } }, first, out names));
            }

            var index = 0;
            return new Rel(new Select { From = "(" + string.Join(" UNION ALL ", parts) + ") AS " + alias },
                Rebind(first, alias, names, ref index));
        }

        /// <summary>A relation as an item of a FROM clause; the nullable side of an outer join keeps
        /// computed values inside a subquery so they turn to NULL with the row.</summary>
        private string FromItem(Rel rel, bool nullable, out Shape element)
        {
            if (rel.Select.IsPlain && rel.Select.From != null && (!nullable || AllColumns(rel.Element)))
            {
                element = rel.Element;
                return rel.Select.FromIsJoin ? "(" + rel.Select.From + ")" : rel.Select.From;
            }

            var wrapped = Wrap(rel);
            element = wrapped.Element;
            return wrapped.Select.From;
        }

        private Rel Wrap(Rel rel)
        {
            var alias = NewAlias("q");
            var sql = Render(rel.Select, rel.Element, out var names);
            var index = 0;
            return new Rel(new Select { From = "(" + sql + ") AS " + alias }, Rebind(rel.Element, alias, names, ref index));
        }

        private List<string> SortKeys(IEnumerable<DbSortClause> clauses)
        {
            var keys = new List<string>();
            foreach (var clause in clauses)
            {
                if (clause.Expression is DbConstantExpression || clause.Expression is DbNullExpression)
                {
                    continue;
                }

                // A key that comes out as a bare literal (a constant column of an inner projection)
                // orders nothing; PostgreSQL refuses it or reads a number as a column position.
                var key = Sql(clause.Expression);
                if (Regex.IsMatch(key, @"^(TRUE|FALSE|-?\d+|'([^']|'')*')$"))
                {
                    continue;
                }

                // SQL Server puts NULLs first when ascending; PostgreSQL last: keep SQL Server's order.
                keys.Add(key + (clause.Ascending ? " ASC NULLS FIRST" : " DESC NULLS LAST"));
            }

            return keys;
        }

        private string Render(Select s, Shape element, out List<string> names, IList<string> givenNames = null, string selectList = null)
        {
            var leaves = new List<KeyValuePair<string, Leaf>>();
            Flatten(element, null, leaves);
            names = givenNames?.ToList() ?? UniqueNames(leaves.Select(l => l.Key));
            var sb = new StringBuilder("SELECT ");
            if (s.Distinct)
            {
                sb.Append("DISTINCT ");
            }

            if (selectList != null)
            {
                sb.Append(selectList);
            }
            else if (leaves.Count == 0)
            {
                sb.Append("1 AS c");
            }
            else
            {
                var columns = names;
                sb.Append(string.Join(", ", leaves.Select((l, i) => l.Value.Sql + " AS " + columns[i])));
            }

            if (s.From != null)
            {
                sb.Append(" FROM ").Append(s.From);
            }

            if (s.Where.Count > 0)
            {
                sb.Append(" WHERE ").Append(s.Where.Count == 1 ? s.Where[0] : string.Join(" AND ", s.Where.Select(w => "(" + w + ")")));
            }

            if (s.GroupBy.Count > 0)
            {
                sb.Append(" GROUP BY ").Append(string.Join(", ", s.GroupBy));
            }

            if (s.OrderBy.Count > 0)
            {
                sb.Append(" ORDER BY ").Append(string.Join(", ", s.OrderBy));
            }

            if (s.Offset != null)
            {
                sb.Append(" OFFSET ").Append(s.Offset);
            }

            if (s.Limit != null)
            {
                sb.Append(s.WithTies && s.OrderBy.Count > 0
                    ? " FETCH FIRST (" + s.Limit + ") ROWS WITH TIES"
                    : " LIMIT " + s.Limit);
            }

            return sb.ToString();
        }

        private static void Flatten(Shape shape, string name, List<KeyValuePair<string, Leaf>> leaves)
        {
            if (shape is Leaf leaf)
            {
                leaves.Add(new KeyValuePair<string, Leaf>(name, leaf));
                return;
            }

            foreach (var member in ((Row)shape).Members)
            {
                Flatten(member.Value, member.Key, leaves);
            }
        }

        private static Shape Rebind(Shape shape, string alias, List<string> names, ref int index)
        {
            if (shape is Leaf)
            {
                return new Leaf(alias + "." + names[index++], true);
            }

            var row = new Row();
            foreach (var member in ((Row)shape).Members)
            {
                row.Add(member.Key, Rebind(member.Value, alias, names, ref index));
            }

            return row;
        }

        private static bool AllColumns(Shape shape)
        {
            return shape is Leaf leaf ? leaf.IsColumn : ((Row)shape).Members.All(m => AllColumns(m.Value));
        }

        private static List<string> UniqueNames(IEnumerable<string> wanted)
        {
            var used = new HashSet<string>();
            var names = new List<string>();
            foreach (var name in wanted)
            {
                var clean = new string((name ?? "").ToLowerInvariant().Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_').ToArray());
                if (clean.Length == 0 || char.IsDigit(clean[0]))
                {
                    clean = "c" + clean;
                }

                if (clean.Length > 50)
                {
                    clean = clean.Substring(0, 50);
                }

                var unique = clean;
                for (var i = 1; !used.Add(unique); i++)
                {
                    unique = clean + i.ToString(CultureInfo.InvariantCulture);
                }

                names.Add(SqlNames.Quote(unique));
            }

            return names;
        }

        private static Shape NullShape(TypeUsage type)
        {
            if (type.EdmType is StructuralType structural)
            {
                var row = new Row();
                foreach (var property in structural.Members.OfType<EdmProperty>())
                {
                    row.Add(property.Name, NullShape(property.TypeUsage));
                }

                return row;
            }

            return new Leaf("CAST(NULL AS " + CastType(type) + ")");
        }

        private static string TableName(EntitySetBase set)
        {
            if (!string.IsNullOrEmpty(set.DefiningQuery))
            {
                return "(" + set.DefiningQuery + ")";
            }

            return SqlNames.Table(set.Schema, set.Table ?? set.Name);
        }

        private string NewAlias(string prefix)
        {
            return prefix + (++aliasCount).ToString(CultureInfo.InvariantCulture);
        }

        private void Push(string name, Shape shape)
        {
            scope.Add(new KeyValuePair<string, Shape>(name, shape));
        }

        private void Pop()
        {
            scope.RemoveAt(scope.Count - 1);
        }

        #endregion

        #region Scalar nodes

        private string Sql(DbExpression e)
        {
            return e.Accept(this) is Leaf leaf
                ? leaf.Sql
                : throw new NotSupportedException("A row-valued expression stands where a single value is needed: " + e.ExpressionKind);
        }

        public override Shape Visit(DbExpression expression)
        {
            throw new NotSupportedException("The expression " + expression.ExpressionKind + " is not supported.");
        }

        public override Shape Visit(DbVariableReferenceExpression expression)
        {
            for (var i = scope.Count - 1; i >= 0; i--)
            {
                if (scope[i].Key == expression.VariableName)
                {
                    return scope[i].Value;
                }
            }

            throw new InvalidOperationException("The variable " + expression.VariableName + " is not in scope.");
        }

        public override Shape Visit(DbPropertyExpression expression)
        {
            var instance = expression.Instance.Accept(this) as Row
                ?? throw new NotSupportedException("Property " + expression.Property.Name + " of a value that is not a row.");
            return instance.Get(expression.Property.Name);
        }

        public override Shape Visit(DbConstantExpression expression)
        {
            return new Leaf(constantsAsParameters
                ? AddParameter(expression.Value, expression.ResultType)
                : Literal(expression.Value, expression.ResultType));
        }

        public override Shape Visit(DbNullExpression expression)
        {
            return NullShape(expression.ResultType);
        }

        public override Shape Visit(DbParameterReferenceExpression expression)
        {
            return new Leaf("@" + expression.ParameterName);
        }

        public override Shape Visit(DbNewInstanceExpression expression)
        {
            if (expression.ResultType.EdmType is StructuralType structural)
            {
                var row = new Row();
                var properties = structural.Members.OfType<EdmProperty>().ToList();
                for (var i = 0; i < properties.Count; i++)
                {
                    row.Add(properties[i].Name, expression.Arguments[i].Accept(this));
                }

                return row;
            }

            throw new NotSupportedException("A collection constructor stands where a single value is needed.");
        }

        public override Shape Visit(DbComparisonExpression expression)
        {
            string op;
            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.Equals: op = " = "; break;
                case DbExpressionKind.NotEquals: op = " <> "; break;
                case DbExpressionKind.GreaterThan: op = " > "; break;
                case DbExpressionKind.GreaterThanOrEquals: op = " >= "; break;
                case DbExpressionKind.LessThan: op = " < "; break;
                case DbExpressionKind.LessThanOrEquals: op = " <= "; break;
                default: throw new NotSupportedException(expression.ExpressionKind.ToString());
            }

            return new Leaf("(" + Sql(expression.Left) + op + Sql(expression.Right) + ")");
        }

        public override Shape Visit(DbAndExpression expression)
        {
            return new Leaf("(" + Sql(expression.Left) + " AND " + Sql(expression.Right) + ")");
        }

        public override Shape Visit(DbOrExpression expression)
        {
            return new Leaf("(" + Sql(expression.Left) + " OR " + Sql(expression.Right) + ")");
        }

        public override Shape Visit(DbNotExpression expression)
        {
            if (expression.Argument is DbIsEmptyExpression isEmpty)
            {
                return new Leaf("(EXISTS (" + Exists(isEmpty.Argument) + "))");
            }

            return new Leaf("(NOT " + Sql(expression.Argument) + ")");
        }

        public override Shape Visit(DbIsEmptyExpression expression)
        {
            return new Leaf("(NOT EXISTS (" + Exists(expression.Argument) + "))");
        }

        public override Shape Visit(DbQuantifierExpression expression)
        {
            var rel = Relation(expression.Input.Expression);
            if (rel.Select.Limit != null || rel.Select.Offset != null || rel.Select.Grouped)
            {
                rel = Wrap(rel);
            }

            Push(expression.Input.VariableName, rel.Element);
            var predicate = Sql(expression.Predicate);
            Pop();
            if (expression.ExpressionKind == DbExpressionKind.Any)
            {
                rel.Select.Where.Add(predicate);
                return new Leaf("(EXISTS (" + Render(rel.Select, rel.Element, out _, null, "1") + "))");
            }

            rel.Select.Where.Add("(NOT " + predicate + " OR " + predicate + " IS NULL)");
            return new Leaf("(NOT EXISTS (" + Render(rel.Select, rel.Element, out _, null, "1") + "))");
        }

        private string Exists(DbExpression argument)
        {
            var rel = Relation(argument);
            return Render(rel.Select, rel.Element, out _, null, "1");
        }

        public override Shape Visit(DbElementExpression expression)
        {
            var rel = Relation(expression.Argument);
            if (rel.Element is Leaf)
            {
                return new Leaf("(" + Render(rel.Select, rel.Element, out _) + ")");
            }

            var wrapped = Wrap(rel);
            return ScalarSubqueries(wrapped.Element, wrapped.Select.From);
        }

        private static Shape ScalarSubqueries(Shape shape, string from)
        {
            if (shape is Leaf leaf)
            {
                return new Leaf("(SELECT " + leaf.Sql + " FROM " + from + ")");
            }

            var row = new Row();
            foreach (var member in ((Row)shape).Members)
            {
                row.Add(member.Key, ScalarSubqueries(member.Value, from));
            }

            return row;
        }

        public override Shape Visit(DbIsNullExpression expression)
        {
            var shape = expression.Argument.Accept(this);
            var leaves = new List<KeyValuePair<string, Leaf>>();
            Flatten(shape, null, leaves);
            return new Leaf("(" + string.Join(" AND ", leaves.Select(l => l.Value.Sql + " IS NULL")) + ")");
        }

        public override Shape Visit(DbArithmeticExpression expression)
        {
            var args = expression.Arguments.Select(Sql).ToList();
            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.UnaryMinus: return new Leaf("(-" + args[0] + ")");
                case DbExpressionKind.Plus: return new Leaf("(" + args[0] + " + " + args[1] + ")");
                case DbExpressionKind.Minus: return new Leaf("(" + args[0] + " - " + args[1] + ")");
                case DbExpressionKind.Multiply: return new Leaf("(" + args[0] + " * " + args[1] + ")");
                case DbExpressionKind.Divide: return new Leaf("(" + args[0] + " / " + args[1] + ")");
                case DbExpressionKind.Modulo: return new Leaf("(" + args[0] + " % " + args[1] + ")");
                default: throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
        }

        public override Shape Visit(DbCaseExpression expression)
        {
            var sb = new StringBuilder("CASE");
            for (var i = 0; i < expression.When.Count; i++)
            {
                sb.Append(" WHEN ").Append(Sql(expression.When[i])).Append(" THEN ").Append(Sql(expression.Then[i]));
            }

            sb.Append(" ELSE ").Append(Sql(expression.Else)).Append(" END");
            return new Leaf(sb.ToString());
        }

        public override Shape Visit(DbCastExpression expression)
        {
            return new Leaf("CAST(" + Sql(expression.Argument) + " AS " + CastType(expression.ResultType) + ")");
        }

        /// <summary>
        /// The real provider writes a case-sensitive LIKE here, so matches that differ only in case
        /// succeed under this stub but fail under the real provider.
        /// </summary>
        public override Shape Visit(DbLikeExpression expression)
        {
            var escape = expression.Escape is DbNullExpression ? "''" : Sql(expression.Escape);
            // ILIKE: pattern matching ignores case, as under SQL Server's default collation.
            return new Leaf("(" + Sql(expression.Argument) + " ILIKE " + Sql(expression.Pattern) + " ESCAPE " + escape + ")");
        }

        public override Shape Visit(DbInExpression expression)
        {
            if (expression.List.Count == 0)
            {
                return new Leaf("FALSE");
            }

            return new Leaf("(" + Sql(expression.Item) + " IN (" + string.Join(", ", expression.List.Select(Sql)) + "))");
        }

        public override Shape Visit(DbFunctionExpression expression)
        {
            var function = expression.Function;
            if (function.Parameters.Count == 1 && function.Parameters[0].TypeUsage.EdmType is CollectionType)
            {
                // An aggregate over a whole collection: a scalar subquery.
                var wrapped = Wrap(Relation(expression.Arguments[0]));
                var leaf = wrapped.Element as Leaf ?? ((Row)wrapped.Element).Members.Single().Value as Leaf;
                return new Leaf("(SELECT " + Aggregate(function, new[] { leaf.Sql }, false, expression.ResultType) + " FROM " + wrapped.Select.From + ")");
            }

            var args = expression.Arguments.Select(Sql).ToList();
            if (function.NamespaceName == "Edm")
            {
                return new Leaf(Functions.Canonical(function.Name, args, expression));
            }

            if (function.NamespaceName == "SqlServer" && function.Name == "STR")
            {
                return new Leaf(Functions.Str(args));
            }

            var name = function.StoreFunctionNameAttribute ?? function.Name;
            if (!function.BuiltInAttribute && !string.IsNullOrEmpty(function.Schema))
            {
                name = SqlNames.Table(function.Schema, name);
            }

            return new Leaf(function.NiladicFunctionAttribute ? name : name + "(" + string.Join(", ", args) + ")");
        }

        private static string Aggregate(EdmFunction function, IList<string> args, bool distinct, TypeUsage resultType)
        {
            string name;
            switch (function.Name)
            {
                case "Count":
                case "BigCount": name = "count"; break;
                case "Sum": name = "sum"; break;
                case "Avg": name = "avg"; break;
                case "Min": name = "min"; break;
                case "Max": name = "max"; break;
                case "StDev": name = "stddev_samp"; break;
                case "StDevP": name = "stddev_pop"; break;
                case "Var": name = "var_samp"; break;
                case "VarP": name = "var_pop"; break;
                default: name = function.Name; break;
            }

            var call = name + "(" + (distinct ? "DISTINCT " : "") + string.Join(", ", args) + ")";
            // PostgreSQL widens count, sum and avg; EF reads the type it asked for.
            return name == "min" || name == "max" ? call : "CAST(" + call + " AS " + CastType(resultType) + ")";
        }

        public override Shape Visit(DbScanExpression expression) => Relational(expression);
        public override Shape Visit(DbFilterExpression expression) => Relational(expression);
        public override Shape Visit(DbProjectExpression expression) => Relational(expression);
        public override Shape Visit(DbSortExpression expression) => Relational(expression);
        public override Shape Visit(DbSkipExpression expression) => Relational(expression);
        public override Shape Visit(DbLimitExpression expression) => Relational(expression);
        public override Shape Visit(DbDistinctExpression expression) => Relational(expression);
        public override Shape Visit(DbGroupByExpression expression) => Relational(expression);
        public override Shape Visit(DbJoinExpression expression) => Relational(expression);
        public override Shape Visit(DbCrossJoinExpression expression) => Relational(expression);
        public override Shape Visit(DbApplyExpression expression) => Relational(expression);
        public override Shape Visit(DbUnionAllExpression expression) => Relational(expression);
        public override Shape Visit(DbIntersectExpression expression) => Relational(expression);
        public override Shape Visit(DbExceptExpression expression) => Relational(expression);
        public override Shape Visit(DbDerefExpression expression) => Unsupported(expression);
        public override Shape Visit(DbEntityRefExpression expression) => Unsupported(expression);
        public override Shape Visit(DbIsOfExpression expression) => Unsupported(expression);
        public override Shape Visit(DbOfTypeExpression expression) => Unsupported(expression);
        public override Shape Visit(DbRefExpression expression) => Unsupported(expression);
        public override Shape Visit(DbRefKeyExpression expression) => Unsupported(expression);
        public override Shape Visit(DbRelationshipNavigationExpression expression) => Unsupported(expression);
        public override Shape Visit(DbTreatExpression expression) => Unsupported(expression);

        private static Shape Relational(DbExpression expression)
        {
            throw new NotSupportedException("A collection (" + expression.ExpressionKind + ") stands where a single value is needed.");
        }

        private static Shape Unsupported(DbExpression expression)
        {
            throw new NotSupportedException("The expression " + expression.ExpressionKind + " is not supported by this provider.");
        }

        #endregion

        #region Literals and types

        /// <summary>The PostgreSQL type named in a CAST for an EDM or store type.</summary>
        internal static string CastType(TypeUsage type)
        {
            switch (NpgsqlProviderManifest.PrimitiveKind(type))
            {
                case PrimitiveTypeKind.Boolean: return "bool";
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return "int2";
                case PrimitiveTypeKind.Int32: return "int4";
                case PrimitiveTypeKind.Int64: return "int8";
                case PrimitiveTypeKind.Single: return "float4";
                case PrimitiveTypeKind.Double: return "float8";
                case PrimitiveTypeKind.Decimal: return "numeric";
                case PrimitiveTypeKind.DateTime: return type.EdmType.Name == "date" ? "date" : "timestamp";
                case PrimitiveTypeKind.DateTimeOffset: return "timestamptz";
                case PrimitiveTypeKind.Time: return "interval";
                case PrimitiveTypeKind.Guid: return "uuid";
                case PrimitiveTypeKind.String: return "text";
                case PrimitiveTypeKind.Binary: return "bytea";
                default: throw new NotSupportedException("No PostgreSQL type for " + type.EdmType.FullName);
            }
        }

        internal static string Literal(object value, TypeUsage type)
        {
            if (value == null || value is DBNull)
            {
                return "CAST(NULL AS " + CastType(type) + ")";
            }

            if (value is Enum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }

            var inv = CultureInfo.InvariantCulture;
            switch (value)
            {
                case bool b: return b ? "TRUE" : "FALSE";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case int i: return i.ToString(inv);
                case long l: return "CAST(" + l.ToString(inv) + " AS int8)";
                case short sh: return "CAST(" + sh.ToString(inv) + " AS int2)";
                case byte by: return "CAST(" + by.ToString(inv) + " AS int2)";
                case sbyte sb: return "CAST(" + sb.ToString(inv) + " AS int2)";
                case decimal m: return "CAST(" + m.ToString(inv) + " AS numeric)";
                case double d: return "CAST('" + d.ToString("R", inv) + "' AS float8)";
                case float f: return "CAST('" + f.ToString("R", inv) + "' AS float4)";
                case DateTime dt:
                    return (type.EdmType.Name == "date" ? "DATE '" + dt.ToString("yyyy-MM-dd", inv) : "TIMESTAMP '" + dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", inv)) + "'";
                case DateTimeOffset dto: return "TIMESTAMPTZ '" + dto.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", inv) + "'";
                case TimeSpan ts: return "INTERVAL '" + ts.Ticks / 10 + " microseconds'";
                case Guid g: return "CAST('" + g.ToString("D") + "' AS uuid)";
                case byte[] bytes: return "decode('" + string.Concat(bytes.Select(x => x.ToString("x2"))) + "', 'hex')";
                default: throw new NotSupportedException("No literal for a value of type " + value.GetType());
            }
        }

        #endregion
    }
}
