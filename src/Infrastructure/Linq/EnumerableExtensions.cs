/*
 * Pages a sequence: skips offset items only when offset is positive, then takes limit items only
 * when a limit is given; otherwise the sequence passes through unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanriZa.Infrastructure.Linq
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> WithOffsetAndLimit<T>(
            this IEnumerable<T> query,
            int offset,
            int? limit)
        {
            if (offset > 0)
                query = query.Skip(offset);
            if (limit.HasValue)
                query = query.Take(limit.Value);
            return query;
        }
    }
}
