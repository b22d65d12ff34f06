// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Collections.Generic;

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// One page of a search and the number of matches over all pages.
    /// </summary>
    public class SearchResultDto<T>
    {
        public int TotalCount { get; set; }

        public ICollection<T> Result { get; set; }
    }
}
