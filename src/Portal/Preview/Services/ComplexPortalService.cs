/*
 * Builds the portal preview of a complex from one commit, then fills in related organization data
 * with further lookups. The preview mapping takes the basic and correspondence parts, and the
 * include override eager-loads the area of activity and the correspondence address lookups. The
 * load step attaches coordinator organization commits to the basic entity and builds one preview
 * per organization part of the commit. Linked commits are fetched through
 * CustomLogicService.GetCommit, passing the same context the base service holds.
 */
using LanriZa.ComplexModule.Enums;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Lots.ComplexModule.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Complex;
using LanriZa.Services;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class ComplexPortalService : BasePortalService<ComplexCommit, ComplexPreview>
    {
        /// <summary>
        /// Resolves a lot id to its organization or financing organization commit, for both the
        /// coordinator lookups and the organization-part lookups.
        /// </summary>
        private readonly CustomLogicService customLogicService;

        public ComplexPortalService(RisDbContext context, CustomLogicService customLogicService) : base(context)
        {
            this.customLogicService = customLogicService;
        }

        /// <summary>
        /// The correspondence part is optional and leaves ComplexCorrespondence null when absent.
        /// The basic part and the lot are required.
        /// </summary>
        protected override ComplexPreview CreatePreview(ComplexCommit commit)
        {
            return new ComplexPreview
            {
                ComplexLotNumber = commit.Lot.Number,
                ComplexBasic = commit.ComplexBasicPart.Entity,
                ComplexCorrespondence = commit.ComplexCorrespondencePart?.Entity,
            };
        }

        protected override void LoadAdditionalProperties(int lotId, ComplexCommit commit, ComplexPreview preview)
        {
            LoadComplexBasicCoordinators(preview.ComplexBasic);

            preview.ComplexOrganizationPreviews = GetComplexOrganizationPreviews(commit.Id);
        }

        protected override IQueryable<ComplexCommit> AddAdditionalIncludes(IQueryable<ComplexCommit> query)
        {
            return query
                .Include(c => c.ComplexBasicPart.Entity.AreaOfActivity)
                .Include(c => c.ComplexCorrespondencePart.Entity.Settlement)
                .Include(c => c.ComplexCorrespondencePart.Entity.Municipality)
                .Include(c => c.ComplexCorrespondencePart.Entity.District)
                .Include(c => c.ComplexCorrespondencePart.Entity.Country);
        }

        private IEnumerable<ComplexOrganizationPreview> GetComplexOrganizationPreviews(int commitId)
        {

            // Organization parts are read straight from the context by commit id, skipping those
            // in the Deleted state. ToList materializes them so each entity can be given its
            // linked commits before mapping.
            var parts = context.ComplexOrganizationParts.Include(p => p.Entity)
                .Where(p => p.CommitId == commitId && p.State != PartState.Deleted).ToList();

            // A part may reference an organization, a financing organization, both or neither.
            // Only a lot id that has a value triggers a lookup.
            parts.ForEach(p =>
            {
                if (p.Entity.OrganizationLotId.HasValue)
                {
                    p.Entity.OrganizationCommit = customLogicService.GetCommit<OrganizationCommit>(p.Entity.OrganizationLotId, true, context);
                }

                if (p.Entity.FinancingOrganizationLotId.HasValue)
                {
                    p.Entity.FinancingOrganizationCommit = customLogicService.GetCommit<FinancingOrganizationCommit>(p.Entity.FinancingOrganizationLotId, true, context);
                }
            });

            // The mapping is deferred, so FromComplexOrganizationPart runs each time the result is
            // enumerated, over the already loaded list.
            return parts.Select(ComplexOrganizationPreview.FromComplexOrganizationPart);
        }

        /// <summary>
        /// Each of the three coordinator commits is loaded only when its flag is set and its lot id
        /// has a value. For example, IsCoordinatorRND true with a null OrganizationCoordinatorLotId
        /// leaves OrganizationCoordinatorCommit untouched.
        /// </summary>
        private void LoadComplexBasicCoordinators(ComplexBasic complexBasic)
        {
            if (complexBasic.IsCoordinatorRND)
            {
                if (complexBasic.OrganizationCoordinatorLotId.HasValue)
                {
                    complexBasic.OrganizationCoordinatorCommit = customLogicService.GetCommit<OrganizationCommit>(complexBasic.OrganizationCoordinatorLotId, true, context);
                }
            }

            if (complexBasic.IsFinancialCoordinatorRND)
            {
                if (complexBasic.OrganizationFinancialCoordinatorLotId.HasValue)
                {
                    complexBasic.OrganizationFinancialCoordinatorCommit = customLogicService.GetCommit<OrganizationCommit>(complexBasic.OrganizationFinancialCoordinatorLotId, true, context);
                }
            }

            if (complexBasic.IsScientificCoordinatorRND)
            {
                if (complexBasic.OrganizationScientificCoordinatorLotId.HasValue)
                {
                    complexBasic.OrganizationScientificCoordinatorCommit = customLogicService.GetCommit<OrganizationCommit>(complexBasic.OrganizationScientificCoordinatorLotId, true, context);
                }
            }
        }
    }
}
