// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.EntityData.Nomenclature
{
    /// <summary>
    /// Base row of a reference list: a name, an active flag and a position in the list.
    /// </summary>
    public abstract class Nomenclature : Entity
    {
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public int ViewOrder { get; set; }

        /// <summary>
        /// Include paths to load with an entry. A list with related rows overrides this; the base
        /// list has none.
        /// </summary>
        public virtual IEnumerable<string> GetIncludes()
        {
            return new List<string>();
        }
    }
}
