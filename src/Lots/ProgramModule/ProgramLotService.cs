/*
 * Opens, cancels and restores modifications of program lots, in the same flow as
 * FinancingOrganizationLotService. The generic lot service handles the commit, and the part
 * services copy or cancel the basic, purpose and priority parts. StartModification and
 * CancelModification save the context. RevertEraseModification builds a commit from the erased one
 * and returns it without calling SaveChanges.
 */
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.ProgramModule.Models;

namespace LanriZa.Lots.ProgramModule {
    public class ProgramLotService {
        private readonly RisDbContext context;
        private readonly LotService<ProgramLot, ProgramCommit> lotService;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;

        public ProgramLotService(RisDbContext context,
            LotService<ProgramLot, ProgramCommit> lotService,
            UserContext userContext,
            DomainValidator validator
        ) {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
        }

        /// <summary>
        /// Creates a new commit for the lot from its approved commit, copying the basic, purpose
        /// and priority parts into modification state.
        /// </summary>
        public ProgramCommit StartModification(int lotId) {
            var commit = new ProgramCommit().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.LotId == lotId && e.State == CommitState.Approved);
            // The part copies below read from commit, so they depend on this call ending the
            // method when no approved commit exists.
            if (commit == null) {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }
            var modificationCommit = lotService.StartModification(lotId, userContext.UserId);

            // Cleared after lotService.StartModification returns, so the new commit is not tied to
            // any group modification.
            modificationCommit.GroupModificationId = null;
            modificationCommit.ProgramBasicPart = SinglePartService.StartModification(commit.ProgramBasicPart);
            modificationCommit.ProgramPurposePart = SinglePartService.StartModification(commit.ProgramPurposePart);
            modificationCommit.ProgramPriorityParts = PartService.StartModification(commit.ProgramPriorityParts);

            context.ProgramCommits.Add(modificationCommit);
            context.SaveChanges();
            return modificationCommit;
        }

        /// <summary>
        /// Cancels each part of the modification commit before cancelling the commit itself through
        /// the lot service, then saves everything once.
        /// </summary>
        public ProgramCommit CancelModification(int lotId) {
            var  commit = lotService.GetModificationCommit(lotId);
            SinglePartService.CancelModification(commit.ProgramBasicPart, context);
            SinglePartService.CancelModification(commit.ProgramPurposePart, context);
            PartService.CancelModification(commit.ProgramPriorityParts, context);
            var modificationCommit = lotService.CancelModification(commit);
            context.SaveChanges();
            return modificationCommit;
        }

        /// <summary>
        /// Builds a new commit for a lot whose commit is erased, copying its parts from the erased
        /// commit. When intermediate is true, lotService.StartModificationRevertErase is used and
        /// userId must be set, because userId.Value throws when it is null. Otherwise
        /// lotService.RevertEraseModification is used and userId is ignored.
        /// </summary>
        public ProgramCommit RevertEraseModification(int lotId, bool intermediate = false, int? userId = null) {
            // Single requires exactly one erased commit for the lot, and throws on zero or
            // several.
            var commit = new ProgramCommit().GetAggregateRootIncludes(context)
                .Single(e => e.LotId == lotId && e.State == CommitState.Erased);

            ProgramCommit modificationCommit;
            if (intermediate) {
                modificationCommit = lotService.StartModificationRevertErase(lotId, userId.Value);
            }
            else {
                modificationCommit = lotService.RevertEraseModification(commit.LotId);
            }
            // Parts are copied from the erased commit, so the new commit starts from the content
            // the lot had when it was erased.
            modificationCommit.ProgramBasicPart = SinglePartService.StartModification(commit.ProgramBasicPart);
            modificationCommit.ProgramPurposePart = SinglePartService.StartModification(commit.ProgramPurposePart);
            modificationCommit.ProgramPriorityParts = PartService.StartModification(commit.ProgramPriorityParts);
            return modificationCommit;
        }
    }
}
