using System.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// Loads the commit of a lot that the portal may show (state 3 or 4, as in the public search)
    /// with its aggregate includes and turns it into a preview. Each register supplies the
    /// mapping and may add includes and data read after the mapping.
    /// </summary>
    public abstract class BasePortalService<TCommit, TPreview>
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
    {
        protected readonly RisDbContext context;

        protected BasePortalService(RisDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The preview of the lot, or null when the lot has no commit the portal may show.
        /// </summary>
        public TPreview GetPreview(int lotId)
        {
            var commit = AddAdditionalIncludes(new TCommit().GetAggregateRootIncludes(context))
                .SingleOrDefault(c => c.LotId == lotId && (c.State == CommitState.Actual || c.State == CommitState.ActualWithModification));

            if (commit == null)
            {
                return default(TPreview);
            }

            var preview = CreatePreview(commit);
            LoadAdditionalProperties(lotId, commit, preview);
            return preview;
        }

        protected abstract TPreview CreatePreview(TCommit commit);

        protected virtual IQueryable<TCommit> AddAdditionalIncludes(IQueryable<TCommit> query)
        {
            return query;
        }

        protected virtual void LoadAdditionalProperties(int lotId, TCommit commit, TPreview preview)
        {
        }
    }
}
