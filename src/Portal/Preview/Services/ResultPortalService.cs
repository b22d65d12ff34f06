/*
 * Builds the portal preview of a result commit. CreatePreview copies the lot number, the basic
 * entity and the optional author and data parts. LoadAdditionalProperties fills the linked
 * organization and project from their Confirmed or Acknowledged commits. AddAdditionalIncludes
 * widens the commit query so the basic entity arrives with its research areas and each area's
 * ResearchArea.
 */
using LanriZa.ResultModule.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Result;
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class ResultPortalService : BasePortalService<ResultCommit, ResultPreview>
    {
        public ResultPortalService(RisDbContext context) : base(context)
        {
        }


        protected override ResultPreview CreatePreview(ResultCommit commit)
        {
            // Lot and ResultBasicPart are dereferenced directly and must be loaded. ResultAuthor
            // and ResultData stay null when their parts are absent.
            ResultBasicPreview resultBasicPreview = new ResultBasicPreview
            {
                ResultLotNumber = commit.Lot.Number,
                ResultBasic = commit.ResultBasicPart.Entity,
            };

            ResultPreview resultPreview = new ResultPreview
            {
                ResultBasicPreview = resultBasicPreview,
                ResultAuthor = commit.ResultAuthorPart?.Entity,
                ResultData = commit.ResultDataPart?.Entity,
            };

            return resultPreview;
        }

        protected override void LoadAdditionalProperties(int lotId, ResultCommit commit, ResultPreview preview)
        {
            LoadResultBasicPreviewOrganization(preview.ResultBasicPreview);
            LoadResultBasicPreviewProject(preview.ResultBasicPreview);
        }

        protected override IQueryable<ResultCommit> AddAdditionalIncludes(IQueryable<ResultCommit> query)
        {
            // Include with Select over the collection loads every ResultResearchArea and its
            // ResearchArea together with the commit, so the preview needs no further queries for
            // them.
            return query.Include(rc => rc.ResultBasicPart.Entity.ResultResearchAreas
                                         .Select(ra => ra.ResearchArea));
        }

        private void LoadResultBasicPreviewOrganization(ResultBasicPreview resultBasicPreview)
        {
            if (resultBasicPreview.ResultBasic.OrganizationLotId != null)
            {
                // Runs only when OrganizationLotId is set. SingleOrDefault throws if more than one
                // matching commit exists. No match leaves OrganizationBasic null and
                // OrganizationLotId as it was.
                var organizationCommit = context.OrganizationCommits
                                                .Include(c => c.OrganizationBasicPart.Entity)
                                                .SingleOrDefault(oc => oc.LotId == resultBasicPreview.ResultBasic.OrganizationLotId.Value
                                                                    && (oc.State == CommitState.Confirmed || oc.State == CommitState.Acknowledged));

                resultBasicPreview.OrganizationBasic = organizationCommit?.OrganizationBasicPart?.Entity;
                if (organizationCommit != null)
                {
                    resultBasicPreview.OrganizationLotId = organizationCommit.LotId;
                }
            }
        }

        private void LoadResultBasicPreviewProject(ResultBasicPreview resultBasicPreview)
        {
            if (resultBasicPreview.ResultBasic.ProjectLotId != null)
            {
                // The project lookup follows the same rules: only Confirmed or Acknowledged
                // commits of the project lot count, and the Include brings the project's basic
                // entity in the same query.
                var projectCommit = context.ProjectCommits
                                           .Include(c => c.ProjectBasicPart.Entity)
                                           .SingleOrDefault(oc => oc.LotId == resultBasicPreview.ResultBasic.ProjectLotId.Value
                                                               && (oc.State == CommitState.Confirmed || oc.State == CommitState.Acknowledged));

                resultBasicPreview.ProjectBasic = projectCommit?.ProjectBasicPart?.Entity;
                if (projectCommit != null)
                {
                    resultBasicPreview.ProjectLotId = projectCommit.LotId;
                }
            }
        }
    }
}
