using System.Collections.Generic;
using System.Linq;

namespace LanriZa.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// One page of an ordered query: offset rows skipped, at most limit rows taken.
        /// </summary>
        public static List<T> GetPaged<T>(this IOrderedQueryable<T> query, int offset, int limit)
        {
            return query.Skip(offset).Take(limit).ToList();
        }
    }
}
