// Part of the stand-in for System.Data.SqlClient: SQL Server would read two T-SQL forms of the
// code's raw SQL that PostgreSQL cannot, so the command text is given to PostgreSQL with them
// rewritten: bracket-quoted names ([Name]) lose their brackets, since the schema's names are
// unquoted, and "select top(N) ..." becomes "select ... limit N", the limit closing the same
// select (before the parenthesis that encloses it, or at the end of the text); "delete X where"
// takes the "from" PostgreSQL needs; "convert(nvarchar(max), x)" becomes a cast to text, and a select-list
// column written "Alias = case ... end" becomes "case ... end as Alias", and LIKE becomes ILIKE, since
// SQL Server's default collation ignores case. Text inside string literals is left as it is.
// Aliases() gives the names the text writes after "as" or after a table's "x.", as written, since
// SQL Server answers each column under the name its SQL gives it and PostgreSQL in lower case.
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlClient
{
    internal static class TSql
    {
        private static readonly Regex Top = new Regex(@"^top\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);

        private static readonly Regex Delete = new Regex(@"^(\s*delete\s+)(?=\S)(?!from\b)", RegexOptions.IgnoreCase);

        private static readonly Regex Convert = new Regex(@"\bconvert\s*\(\s*nvarchar\s*\(\s*max\s*\)\s*,\s*([\w.]+)\s*\)", RegexOptions.IgnoreCase);

        private static readonly Regex CaseAlias = new Regex(@"(,\s*)(\w+)\s*=\s*(case\b(?:(?!\bcase\b).)*?\bend)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex Like = new Regex(@"'(?:[^']|'')*'|\blike\b", RegexOptions.IgnoreCase);

        private static readonly Regex Names = new Regex(@"'(?:[^']|'')*'|\bas\s+(\w+)\b(?!\s*\()|\.(\w+)\b", RegexOptions.IgnoreCase);

        public static string Translate(string sql)
        {
            sql = NamesAndTop(sql);
            return sql == null ? null : Like.Replace(CaseAlias.Replace(Convert.Replace(sql, "cast($1 as text)"), "$1$3 as $2"),
                m => m.Value[0] == '\'' ? m.Value : "ilike");
        }

        /// <summary>
        /// Each name written after "as" (first) or after "x.", by its lower-case form.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Aliases(string sql)
        {
            var aliases = new System.Collections.Generic.Dictionary<string, string>();
            if (sql == null) return aliases;
            var matches = Names.Matches(sql).Cast<Match>().ToList();
            foreach (var group in new[] { 1, 2 })
            {
                foreach (var name in matches.Where(m => m.Groups[group].Success).Select(m => m.Groups[group].Value))
                {
                    if (!aliases.ContainsKey(name.ToLowerInvariant())) aliases.Add(name.ToLowerInvariant(), name);
                }
            }
            return aliases;
        }

        private static string NamesAndTop(string sql)
        {
            if (sql != null) sql = Delete.Replace(sql, "$1from ");
            if (sql == null || (sql.IndexOf('[') < 0 && sql.IndexOf("top", System.StringComparison.OrdinalIgnoreCase) < 0))
            {
                return sql;
            }

            var result = new StringBuilder(sql.Length + 16);
            // For each open parenthesis: the limit to write when it closes, or null.
            var limits = new System.Collections.Generic.Stack<string>();
            string outerLimit = null;
            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];
                if (c == '\'')
                {
                    var end = sql.IndexOf('\'', i + 1);
                    while (end >= 0 && end + 1 < sql.Length && sql[end + 1] == '\'') end = sql.IndexOf('\'', end + 2);
                    if (end < 0) end = sql.Length - 1;
                    result.Append(sql, i, end - i + 1);
                    i = end;
                    continue;
                }
                if (c == '[')
                {
                    var end = sql.IndexOf(']', i + 1);
                    if (end > i)
                    {
                        result.Append(sql, i + 1, end - i - 1);
                        i = end;
                        continue;
                    }
                }
                if (c == '(') limits.Push(null);
                if (c == ')' && limits.Count > 0)
                {
                    var limit = limits.Pop();
                    if (limit != null) result.Append(" limit ").Append(limit).Append(' ');
                }
                if (string.Compare(sql, i, "top", 0, 3, true) == 0 && AfterSelect(result))
                {
                    var top = Top.Match(sql.Substring(i));
                    if (top.Success)
                    {
                        if (limits.Count > 0)
                        {
                            limits.Pop();
                            limits.Push(top.Groups[1].Value);
                        }
                        else
                        {
                            outerLimit = top.Groups[1].Value;
                        }
                        i += top.Length - 1;
                        continue;
                    }
                }
                result.Append(c);
            }
            if (outerLimit != null) result.Append(" limit ").Append(outerLimit);
            return result.ToString();
        }

        /// <summary>Whether the text so far ends with "select" and white space.</summary>
        private static bool AfterSelect(StringBuilder text)
        {
            var end = text.Length;
            while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
            return end < text.Length && end >= 6 && string.Compare(text.ToString(end - 6, 6), "select", true) == 0
                && (end == 6 || !char.IsLetterOrDigit(text[end - 7]));
        }
    }
}
