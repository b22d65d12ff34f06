/*
 * Opens and cancels a modification of a financing organization lot. Each method delegates the
 * commit bookkeeping to the generic lot service. It then applies the part services to the commit's
 * five part groups: three single parts and two part collections. It calls SaveChanges once at the
 * end, so the commit and its parts are persisted together.
 */
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;

namespace LanriZa.Lots.FinancingOrganizationModule {
    public class FinancingOrganizationLotService {
        private readonly RisDbContext context;
        private readonly LotService<FinancingOrganizationLot, FinancingOrganizationCommit> lotService;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;

        public FinancingOrganizationLotService(RisDbContext context,
            LotService<FinancingOrganizationLot, FinancingOrganizationCommit> lotService,
            UserContext userContext,
            DomainValidator validator
        ) {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
        }
        
        /// <summary>
        /// Creates a new commit for the lot from its approved commit. Each part of the approved
        /// commit is copied into modification state through the part services, and the saved new
        /// commit is returned.
        /// </summary>
        public FinancingOrganizationCommit StartModification(int lotId) {
            // SingleOrDefault yields null when the lot has no approved commit, and throws when the
            // lot has more than one.
            var commit = new FinancingOrganizationCommit().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.LotId == lotId && e.State == CommitState.Approved);
            // The part copies below read from commit, so they depend on this call ending the
            // method when no approved commit exists.
            if (commit == null) {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }
            var modificationCommit = lotService.StartModification(lotId, userContext.UserId);

            // This is cleared after lotService.StartModification returns, so the new commit is not
            // tied to any group modification, whatever that call set.
            modificationCommit.GroupModificationId = null;
            modificationCommit.FinancingOrganizationBasicPart =
                SinglePartService.StartModification(commit.FinancingOrganizationBasicPart);
            modificationCommit.FinancingOrganizationCorrespondencePart =
                SinglePartService.StartModification(commit.FinancingOrganizationCorrespondencePart);
            modificationCommit.FinancingOrganizationOtherPart =
                SinglePartService.StartModification(commit.FinancingOrganizationOtherPart);
            modificationCommit.FinancingOrganizationManagerParts =
                PartService.StartModification(commit.FinancingOrganizationManagerParts);
            modificationCommit.FinancingOrganizationOtherContestantParts =
                PartService.StartModification(commit.FinancingOrganizationOtherContestantParts);
            
            // The commit is added only after all its parts are attached, so the single SaveChanges
            // inserts the commit together with its new parts.
            context.FinancingOrganizationCommits.Add(modificationCommit);
            context.SaveChanges();
            return modificationCommit;
        }

        /// <summary>
        /// Reverses StartModification. Each part of the lot's modification commit is cancelled
        /// against the context first, then the commit itself is cancelled. One SaveChanges persists
        /// all of it.
        /// </summary>
        public FinancingOrganizationCommit CancelModification(int lotId) {
            var commit = lotService.GetModificationCommit(lotId);
            SinglePartService.CancelModification(commit.FinancingOrganizationBasicPart, context);
            SinglePartService.CancelModification(commit.FinancingOrganizationCorrespondencePart, context);
            SinglePartService.CancelModification(commit.FinancingOrganizationOtherPart, context);
            PartService.CancelModification(commit.FinancingOrganizationManagerParts, context);
            PartService.CancelModification(commit.FinancingOrganizationOtherContestantParts, context);
            
            var modificationCommit = lotService.CancelModification(commit);
            context.SaveChanges();
            return modificationCommit;
        }
    }
}
