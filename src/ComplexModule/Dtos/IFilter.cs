using System;
using System.Linq.Expressions;

namespace LanriZa.ComplexModule.Dtos
{
    /// <summary>
    /// Search filter over commits: a predicate plus the page to return (Offset rows skipped,
    /// Limit rows taken).
    /// </summary>
    public interface IFilter<TCommit>
    {
        int Offset { get; set; }

        int Limit { get; set; }

        Expression<Func<TCommit, bool>> GetPredicate();
    }
}
