// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// One version of a lot. The derived commit declares the lot navigation and its parts: single
    /// parts share the commit's key, collection parts point at it through CommitId.
    /// </summary>
    public abstract class Commit : Entity
    {
        public int LotId { get; set; }

        public CommitState State { get; set; }

        /// <summary>
        /// The version number within the lot; null until the version is entered (finished).
        /// </summary>
        public int? Number { get; set; }

        /// <summary>
        /// When the version was entered.
        /// </summary>
        public DateTime? CommitDate { get; set; }

        /// <summary>
        /// The user who opened the version, and after it is entered, the user who entered it.
        /// </summary>
        public int? CommitUserId { get; set; }
    }
}
