// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

namespace AbInfrastructure.Register
{
    /// <summary>
    /// One entry of a part's history: a version of the part and the commit it belongs to.
    /// </summary>
    public class HistoryPartResult<TCommit, TPart, TEntity>
    {
        public TCommit commit { get; set; }

        public TPart part { get; set; }
    }
}
