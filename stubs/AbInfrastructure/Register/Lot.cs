// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// A register entry. Its versions are the commits that point at it through LotId.
    /// </summary>
    public abstract class Lot : Entity
    {
        /// <summary>
        /// The entry's number in its register, given when the lot is created (last number + 1).
        /// </summary>
        public int Number { get; set; }
    }
}
