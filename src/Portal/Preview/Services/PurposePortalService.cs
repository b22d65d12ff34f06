/*
 * Builds the portal preview of a purpose commit. CreatePreview copies the lot number, the basic
 * entity and the optional financing information part. LoadAdditionalProperties then adds the
 * linked organization and scientist, the results that point at this purpose's lot, and the budget
 * and institutional distributions of the financing information. Linked records come only from
 * commits in Confirmed or Acknowledged state. Each loader writes into the object CreatePreview
 * built, so that object must exist first.
 */
using LanriZa.PurposeModule;
using LanriZa.PurposeModule.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Purpose;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class PurposePortalService : BasePortalService<PurposeCommit, PurposePreview>
    {
        public PurposePortalService(RisDbContext context) : base(context)
        {
        }


        protected override PurposePreview CreatePreview(PurposeCommit commit)
        {
            // Lot and PurposeBasicPart are required here. A missing financing information part
            // only leaves PurposeFinancingInformation null, which both distribution loaders check
            // for.
            PurposeBasicPreview purposeBasicPreview = new PurposeBasicPreview
            {
                PurposeLotNumber = commit.Lot.Number,
                PurposeBasic = commit.PurposeBasicPart.Entity,
            };

            PurposePreview purposePreview = new PurposePreview
            {
                PurposeBasicPreview = purposeBasicPreview,
                PurposeFinancingInformation = commit.PurposeFinancingInformationPart?.Entity,
            };

            return purposePreview;
        }

        protected override void LoadAdditionalProperties(int lotId, PurposeCommit commit, PurposePreview preview)
        {
            LoadPurposeBasicPreviewOrganization(preview.PurposeBasicPreview);
            LoadPurposeBasicPreviewScientist(preview.PurposeBasicPreview);
            // Results are found through the lotId of this purpose, not through any field of the
            // preview object.
            LoadPurposeResultPreviews(lotId, preview);
            LoadPurposeFinancingInformationPurposeBudgetDistributions(preview.PurposeFinancingInformation);
            LoadPurposeFinancingInformationPurposeInstitutionalDistributions(preview.PurposeFinancingInformation);
        }

        private void LoadPurposeFinancingInformationPurposeInstitutionalDistributions(PurposeFinancingInformation purposeFinancingInformation)
        {
            if (purposeFinancingInformation != null)
            {
                // Distributions are read by a separate query keyed on the financing information
                // Id, and the result replaces whatever the collection held. No match gives an
                // empty list.
                List<PurposeInstitutionalDistribution> institutionalDistrubs = context.Set<PurposeInstitutionalDistribution>()
                                                                               .Where(pbd => pbd.PurposeFinancingInformationId == purposeFinancingInformation.Id)
                                                                               .ToList();

                purposeFinancingInformation.PurposeInstitutionalDistributions = institutionalDistrubs;
            }

        }

        private void LoadPurposeFinancingInformationPurposeBudgetDistributions(PurposeFinancingInformation purposeFinancingInformation)
        {
            if (purposeFinancingInformation != null)
            {
                // Same pattern as the institutional distributions: one query per call, filtered by
                // PurposeFinancingInformationId, skipped entirely when the part is null.
                List<PurposeBudgetDistribution> budgetDistribs = context.Set<PurposeBudgetDistribution>()
                                                                         .Where(pbd => pbd.PurposeFinancingInformationId == purposeFinancingInformation.Id)
                                                                         .ToList();

                purposeFinancingInformation.PurposeBudgetDistributions = budgetDistribs;
            }

        }

        private void LoadPurposeResultPreviews(int lotId, PurposePreview preview)
        {
            // ToList runs the query before the projection, so the Include of research areas and
            // their ResearchArea takes effect; EF ignores Include when the query itself projects
            // to another type. The later Select is deferred, so each enumeration of
            // PurposeResultPreviews builds new preview objects from the already loaded commits.
            var purposeResultPreviews = context.ResultCommits
                                               .Include(rc => rc.ResultBasicPart.Entity.ResultResearchAreas
                                                                .Select(rra => rra.ResearchArea))
                                               .Where(rc => (rc.State == CommitState.Confirmed || rc.State == CommitState.Acknowledged)
                                                            && rc.ResultBasicPart.Entity.PurposeLotId == lotId)
                                               .ToList()
                                               .Select(rc => new PurposeResultPreview()
                                               {
                                                   ResultBasic = rc.ResultBasicPart.Entity,
                                                   ResultLotId = rc.LotId,
                                               });

            preview.PurposeResultPreviews = purposeResultPreviews;
        }

        private void LoadPurposeBasicPreviewOrganization(PurposeBasicPreview purposeBasicPreview)
        {
            if (purposeBasicPreview.PurposeBasic.OrganizationLotId != null)
            {
                // SingleOrDefault throws when several Confirmed or Acknowledged commits share the
                // organization lot id. With no match, OrganizationBasic becomes null and
                // OrganizationLotId is left unchanged.
                var organizationCommit = context.OrganizationCommits
                                                .Include(c => c.OrganizationBasicPart.Entity)
                                                .SingleOrDefault(oc => oc.LotId == purposeBasicPreview.PurposeBasic.OrganizationLotId.Value
                                                                    && (oc.State == CommitState.Confirmed || oc.State == CommitState.Acknowledged));

                purposeBasicPreview.OrganizationBasic = organizationCommit?.OrganizationBasicPart?.Entity;
                if (organizationCommit != null)
                {
                    purposeBasicPreview.OrganizationLotId = organizationCommit.LotId;
                }
            }
        }

        private void LoadPurposeBasicPreviewScientist(PurposeBasicPreview purposeBasicPreview)
        {
            if (purposeBasicPreview.PurposeBasic.ScientistLotId != null)
            {
                var scientitstCommit = context.ScientistCommits
                                              .Include(c => c.ScientistBasicPart.Entity)
                                              .SingleOrDefault(oc => oc.LotId == purposeBasicPreview.PurposeBasic.ScientistLotId.Value
                                                                  && (oc.State == CommitState.Confirmed || oc.State == CommitState.Acknowledged));

                purposeBasicPreview.ScientistBasic = scientitstCommit?.ScientistBasicPart?.Entity;
                if (scientitstCommit != null)
                {
                    purposeBasicPreview.ScientistLotId = scientitstCommit.LotId;
                }

                // Uic is cleared on the loaded scientist entity, so the preview does not carry it.
                // The check skips this when no matching scientist commit exists or that commit has
                // no basic entity.
                if (purposeBasicPreview.ScientistBasic != null)
                {
                    purposeBasicPreview.ScientistBasic.Uic = null;
                }
            }

        }
    }
}
