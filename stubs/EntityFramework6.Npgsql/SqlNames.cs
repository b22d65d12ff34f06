// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): how table,
// column and alias names are written. Names stay unquoted so PostgreSQL folds them to lower case,
// as the project's own SQL writes them; a keyword is quoted, in lower case, to meet the folded name.
using System;
using System.Collections.Generic;

namespace EntityFramework6.Npgsql
{
    internal static class SqlNames
    {
        // PostgreSQL keywords that are reserved, or that may not stand as a plain name in every place.
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.Ordinal)
        {
            "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "both", "case", "cast",
            "check", "collate", "column", "constraint", "create", "current_catalog", "current_date",
            "current_role", "current_time", "current_timestamp", "current_user", "default", "deferrable", "desc",
            "distinct", "do", "else", "end", "except", "false", "fetch", "for", "foreign", "from", "grant", "group",
            "having", "in", "initially", "intersect", "into", "lateral", "leading", "limit", "localtime",
            "localtimestamp", "not", "null", "offset", "on", "only", "or", "order", "placing", "primary",
            "references", "returning", "select", "session_user", "some", "symmetric", "table", "then", "to",
            "trailing", "true", "union", "unique", "user", "using", "variadic", "when", "where", "window", "with",
            // reserved, but may name a function or a type
            "authorization", "binary", "collation", "concurrently", "cross", "current_schema", "freeze", "full",
            "ilike", "inner", "is", "isnull", "join", "left", "like", "natural", "notnull", "outer", "overlaps",
            "right", "similar", "tablesample", "verbose",
            // may name a column, but not a function or a type
            "between", "bigint", "bit", "boolean", "char", "character", "coalesce", "dec", "decimal", "exists",
            "extract", "float", "greatest", "grouping", "inout", "int", "integer", "interval", "least", "national",
            "nchar", "none", "normalize", "nullif", "numeric", "out", "overlay", "position", "precision", "real",
            "row", "setof", "smallint", "substring", "time", "timestamp", "treat", "trim", "values", "varchar",
            "xmlattributes", "xmlconcat", "xmlelement", "xmlexists", "xmlforest", "xmlnamespaces", "xmlparse",
            "xmlpi", "xmlroot", "xmlserialize", "xmltable"
        };

        /// <summary>A table, column or alias name as written in SQL.</summary>
        public static string Quote(string name)
        {
            if (IsPlain(name) && !Keywords.Contains(name.ToLowerInvariant()))
            {
                return name;
            }

            return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A table name with its schema; SQL Server's default schema dbo is left out.</summary>
        public static string Table(string schema, string table)
        {
            return string.IsNullOrEmpty(schema) || string.Equals(schema, "dbo", StringComparison.OrdinalIgnoreCase)
                ? Quote(table)
                : Quote(schema) + "." + Quote(table);
        }

        private static bool IsPlain(string name)
        {
            if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]))
            {
                return false;
            }

            foreach (var c in name)
            {
                if (!(c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
