/*
 * Builds the portal preview of a competition from one commit. The overrides supply the preview
 * mapping, extra eager loading of address lookups on the application part, and a follow-up step
 * that attaches the linked financing organization. That organization is fetched by its lot id in a
 * separate query against the shared context. The query only considers commits in the ACTUAL or
 * STARTED state.
 */
using LanriZa.CompetitionModule.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Competition;
using System.Data.Entity;
using System.Linq;
using LanriZa.FinancingOrganizationModule.Models;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class CompetitionPortalService : BasePortalService<CompetitionCommit, CompetitionPreview>
    {
        public CompetitionPortalService(RisDbContext context) : base(context)
        {

        }

        /// <summary>
        /// The basic part and the lot are read without null checks, so the commit must have both.
        /// The application, status and assistance parts are optional and leave their preview fields
        /// null when absent. CompetitionPeople is a deferred projection over the person parts, so
        /// it is evaluated when it is enumerated.
        /// </summary>
        protected override CompetitionPreview CreatePreview(CompetitionCommit commit)
        {
            var competitionBasicPreview = new CompetitionBasicPreview
            {
                CompetitionBasic = commit.CompetitionBasicPart.Entity,
                CompetitionLotNumber = commit.Lot.Number,
            };

            return new CompetitionPreview
            {
                CompetitionBasicPreview = competitionBasicPreview,
                CompetitionPeople = commit.CompetitionPersonParts.Select(p => p.Entity),
                CompetitionApplication = commit.CompetitionApplicationPart?.Entity,
                CompetitionStatus = commit.CompetitionStatusPart?.Entity,
                CompetitionAssistance = commit.CompetitionAssistancePart?.Entity,
            };

        }

        protected override IQueryable<CompetitionCommit> AddAdditionalIncludes(IQueryable<CompetitionCommit> query)
        {
            return query
                .Include(cc => cc.CompetitionApplicationPart.Entity.Country)
                .Include(cc => cc.CompetitionApplicationPart.Entity.Municipality)
                .Include(cc => cc.CompetitionApplicationPart.Entity.Settlement)
                .Include(cc => cc.CompetitionApplicationPart.Entity.District);
        }

        protected override void LoadAdditionalProperties(int lotId, CompetitionCommit commit, CompetitionPreview preview)
        {
            LoadCompetitionBasicPreviewFinancingOrganization(preview.CompetitionBasicPreview);
        }

        private void LoadCompetitionBasicPreviewFinancingOrganization(CompetitionBasicPreview competitionBasicPreview)
        {
            if (competitionBasicPreview.CompetitionBasic.FinancingOrganizationLotId.HasValue)
            {
                // SingleOrDefault yields null when no current commit matches and throws if more
                // than one does. The Include loads the basic part's entity in the same query.
                var foc = context.FinancingOrganizationCommits
                .Include(c => c.FinancingOrganizationBasicPart.Entity)
                .SingleOrDefault(oc => oc.LotId == competitionBasicPreview.CompetitionBasic.FinancingOrganizationLotId.Value && (oc.State == CommitState.ACTUAL || oc.State == CommitState.STARTED));


                competitionBasicPreview.FinancingOrganizationBasic = foc?.FinancingOrganizationBasicPart?.Entity;
                // With no match, FinancingOrganizationBasic ends up null and
                // FinancingOrganizationLotId keeps whatever value it held before.
                if(foc != null)
                {
                    competitionBasicPreview.FinancingOrganizationLotId = foc.LotId;
                }
            }
        }
    }
}
