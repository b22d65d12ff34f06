using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.Services
{
    /// <summary>
    /// Resolves the lot and part references held by entities (a lot id, an initial part id) to
    /// the versions shown with them. Commits come back untracked, with their lot and basic part
    /// loaded, since they are only attached for display and export.
    /// </summary>
    public class CustomLogicService
    {
        /// <summary>
        /// The commit of the lot in effect. With verifiedOnly or excludeCurrentLot set, only the
        /// released version counts (Actual, or ActualWithModification while a change is pending), so
        /// a lot with only a pending change gives null; otherwise the newest commit of the lot is
        /// taken when there is no released one. A null lot id gives null.
        /// </summary>
        public static TCommit GetActualCommit<TCommit>(int? lotId, bool verifiedOnly = false, IDbContext context = null, bool excludeCurrentLot = false)
            where TCommit : Commit
        {
            if (!lotId.HasValue)
            {
                return null;
            }

            var commits = WithLotAndBasicPart(context.Set<TCommit>().AsNoTracking())
                .Where(e => e.LotId == lotId.Value);

            var actual = commits
                .Where(e => e.State == CommitState.Actual || e.State == CommitState.ActualWithModification)
                .OrderByDescending(e => e.Id)
                .FirstOrDefault();

            if (actual != null || verifiedOnly || excludeCurrentLot)
            {
                return actual;
            }

            return commits.OrderByDescending(e => e.Id).FirstOrDefault();
        }

        /// <summary>
        /// The part of the given commit that carries this initial part id, with its entity; null
        /// when the commit has no such part or no id is given.
        /// </summary>
        public static TPart GetActualPart<TPart, TEntity>(int? initialPartId, int commitId, IDbContext context)
            where TPart : Part<TEntity>
            where TEntity : Entity
        {
            if (!initialPartId.HasValue)
            {
                return null;
            }

            return context.Set<TPart>().AsNoTracking()
                .Include(e => e.Entity)
                .FirstOrDefault(e => e.CommitId == commitId && e.InitialPartId == initialPartId);
        }

        /// <summary>
        /// Instance form of GetActualCommit for services that receive this class by injection.
        /// </summary>
        public TCommit GetCommit<TCommit>(int? lotId, bool verifiedOnly, IDbContext context)
            where TCommit : Commit
        {
            return GetActualCommit<TCommit>(lotId, verifiedOnly, context);
        }

        /// <summary>
        /// Every commit type names its lot "Lot" and its basic part "...BasicPart"; both are
        /// loaded so the commit can be shown by lot number and name.
        /// </summary>
        private static IQueryable<TCommit> WithLotAndBasicPart<TCommit>(IQueryable<TCommit> query)
            where TCommit : Commit
        {
            foreach (var property in typeof(TCommit).GetProperties())
            {
                if (property.Name == "Lot")
                {
                    query = query.Include(property.Name);
                }
                else if (property.Name.EndsWith("BasicPart"))
                {
                    query = query.Include(property.Name + ".Entity");
                }
            }

            return query;
        }
    }
}
