/*
 * Holds a page of search results with a total count; the constructor sets Result to an empty list,
 * so it is not null unless reassigned.
 */
using System.Collections.Generic;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class SearchResultDto<T> where T : class
    {
        public SearchResultDto()
        {
            Result = new List<T>();
        }
        public int TotalCount { get; set; }
        public ICollection<T> Result { get; set; }
    }
}
