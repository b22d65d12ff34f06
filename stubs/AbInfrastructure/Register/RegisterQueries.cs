// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System.Linq;

namespace AbInfrastructure.Register
{
    internal static class RegisterQueries
    {
        /// <summary>
        /// The commit an open modification was started from: the lot's other commit that is
        /// ActualWithModification, or Erased for a revert-erase modification. Null for a draft.
        /// </summary>
        public static TCommit SourceCommit<TCommit>(IQueryable<TCommit> commits, TCommit modification)
            where TCommit : Commit
        {
            var lotId = modification.LotId;
            var id = modification.Id;
            return commits
                .Where(c => c.LotId == lotId && c.Id != id
                            && (c.State == CommitState.ActualWithModification || c.State == CommitState.Erased))
                .OrderByDescending(c => c.Id)
                .FirstOrDefault();
        }
    }
}
