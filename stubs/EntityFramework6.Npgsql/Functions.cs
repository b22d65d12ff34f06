// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): PostgreSQL text
// for EF's canonical functions (string, date, math functions that LINQ and DbFunctions map to) and
// for SqlServer.STR, the store function behind SqlFunctions.StringConvert.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;

namespace EntityFramework6.Npgsql
{
    internal static class Functions
    {
        public static string Canonical(string name, IList<string> a, DbFunctionExpression e)
        {
            switch (name)
            {
                // strings
                case "Concat": return "(" + a[0] + " || " + a[1] + ")";
                // Text search ignores case, as SQL Server's default collation does.
                case "Contains": return "(strpos(lower(" + a[0] + "), lower(" + a[1] + ")) > 0)";
                // StartsWith and EndsWith also lower both sides, so they match without regard to
                // case. The Npgsql provider's own translation compares text with PostgreSQL's
                // usual case-sensitive rules.
                case "StartsWith": return "starts_with(lower(" + a[0] + "), lower(" + a[1] + "))";
                case "EndsWith": return "(lower(right(" + a[0] + ", char_length(" + a[1] + "))) = lower(" + a[1] + "))";
                case "IndexOf": return "strpos(" + a[1] + ", " + a[0] + ")";
                case "Left": return "left(" + a[0] + ", " + a[1] + ")";
                case "Right": return "right(" + a[0] + ", " + a[1] + ")";
                case "Length": return "char_length(" + a[0] + ")";
                case "LTrim": return "ltrim(" + a[0] + ")";
                case "RTrim": return "rtrim(" + a[0] + ")";
                case "Trim": return "btrim(" + a[0] + ")";
                case "Replace": return "replace(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
                case "Reverse": return "reverse(" + a[0] + ")";
                case "Substring": return "substr(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
                case "ToLower": return "lower(" + a[0] + ")";
                case "ToUpper": return "upper(" + a[0] + ")";

                // math
                case "Abs": return "abs(" + a[0] + ")";
                case "Ceiling": return "ceiling(" + a[0] + ")";
                case "Floor": return "floor(" + a[0] + ")";
                case "Power": return "power(" + a[0] + ", " + a[1] + ")";
                case "Round":
                case "Truncate":
                    var fn = name == "Round" ? "round(" : "trunc(";
                    if (a.Count == 1)
                    {
                        return fn + a[0] + ")";
                    }

                    // PostgreSQL rounds to digits only on numeric.
                    return "CAST(" + fn + "CAST(" + a[0] + " AS numeric), " + a[1] + ") AS " + SqlGenerator.CastType(e.ResultType) + ")";
                case "BitwiseAnd": return "(" + a[0] + " & " + a[1] + ")";
                case "BitwiseOr": return "(" + a[0] + " | " + a[1] + ")";
                case "BitwiseXor": return "(" + a[0] + " # " + a[1] + ")";
                case "BitwiseNot": return "(~ " + a[0] + ")";

                // dates
                case "Year": return Part("year", a[0]);
                case "Month": return Part("month", a[0]);
                case "Day": return Part("day", a[0]);
                case "Hour": return Part("hour", a[0]);
                case "Minute": return Part("minute", a[0]);
                case "Second": return "CAST(floor(date_part('second', " + a[0] + ")) AS int4)";
                case "Millisecond": return "(CAST(floor(date_part('milliseconds', " + a[0] + ")) AS int4) % 1000)";
                case "DayOfYear": return Part("doy", a[0]);
                case "CurrentDateTime": return "LOCALTIMESTAMP";
                case "CurrentUtcDateTime": return "(now() AT TIME ZONE 'UTC')";
                case "CurrentDateTimeOffset": return "now()";
                case "TruncateTime": return "date_trunc('day', " + a[0] + ")";
                case "CreateDateTime": return "make_timestamp(" + string.Join(", ", a) + ")";
                case "AddYears": return Add(a, "1 year");
                case "AddMonths": return Add(a, "1 month");
                case "AddDays": return Add(a, "1 day");
                case "AddHours": return Add(a, "1 hour");
                case "AddMinutes": return Add(a, "1 minute");
                case "AddSeconds": return Add(a, "1 second");
                case "AddMilliseconds": return Add(a, "1 millisecond");
                case "AddMicroseconds": return Add(a, "1 microsecond");
                case "AddNanoseconds": return "(" + a[0] + " + (" + a[1] + " / 1000) * INTERVAL '1 microsecond')";
                case "DiffYears": return "CAST(date_part('year', " + a[1] + ") - date_part('year', " + a[0] + ") AS int4)";
                case "DiffMonths":
                    return "CAST((date_part('year', " + a[1] + ") - date_part('year', " + a[0] + ")) * 12 + date_part('month', "
                        + a[1] + ") - date_part('month', " + a[0] + ") AS int4)";
                case "DiffDays": return "(CAST(" + a[1] + " AS date) - CAST(" + a[0] + " AS date))";
                case "DiffHours": return Diff("hour", 3600, a);
                case "DiffMinutes": return Diff("minute", 60, a);
                case "DiffSeconds": return Diff("second", 1, a);
                case "DiffMilliseconds": return "CAST(floor(date_part('epoch', " + a[1] + " - " + a[0] + ") * 1000) AS int4)";
                case "DiffMicroseconds": return "CAST(floor(date_part('epoch', " + a[1] + " - " + a[0] + ") * 1000000) AS int4)";

                case "NewGuid": return "gen_random_uuid()";
                default:
                    throw new NotSupportedException("The canonical function Edm." + name + " is not supported by this provider.");
            }
        }

        /// <summary>SQL Server's STR(number [, length [, decimals]]): the number rounded and right-aligned in
        /// length characters (10 by default), or stars when it does not fit.</summary>
        public static string Str(IList<string> a)
        {
            var length = a.Count > 1 ? a[1] : "10";
            var decimals = a.Count > 2 ? a[2] : "0";
            var text = "CAST(round(CAST(" + a[0] + " AS numeric), " + decimals + ") AS text)";
            return "CASE WHEN char_length(" + text + ") > " + length + " THEN repeat('*', " + length + ") ELSE lpad(" + text + ", " + length + ") END";
        }

        private static string Part(string part, string value)
        {
            return "CAST(date_part('" + part + "', " + value + ") AS int4)";
        }

        private static string Add(IList<string> a, string unit)
        {
            return "(" + a[0] + " + " + a[1] + " * INTERVAL '" + unit + "')";
        }

        private static string Diff(string unit, int seconds, IList<string> a)
        {
            return "CAST(floor(date_part('epoch', date_trunc('" + unit + "', " + a[1] + ") - date_trunc('" + unit + "', " + a[0] + ")) / "
                + seconds + ") AS int4)";
        }
    }
}
