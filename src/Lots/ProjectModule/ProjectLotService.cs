/*
 * Creates, modifies, cancels and restores project lots by pairing commits from the generic
 * LotService with per-section parts. Post builds a new commit with its basic and financing
 * sections inside one transaction and places the lot under an organization lot. StartModification
 * and RevertEraseModification copy the five section parts of an Actual or Deleted commit onto a
 * fresh commit. CancelModification undoes the parts of the open modification commit before
 * cancelling the commit itself.
 */
using System;
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.Lots.ProjectModule
{
    public class ProjectLotService
    {
        private readonly RisDbContext context;
        private readonly LotService<ProjectLot, ProjectCommit> lotService;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;
        private readonly PermissionVerificator permissionVerificator;

        public ProjectLotService(RisDbContext context, LotService<ProjectLot, ProjectCommit> lotService, UserContext userContext, DomainValidator validator, PermissionVerificator permissionVerificator)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
            this.permissionVerificator = permissionVerificator;
        }

        /// <summary>
        /// Requires model.OrganizationLotId and edit permission on that organization lot, and
        /// public users must also pass groupModificationId. Returns the new commit, whose Id is
        /// reused as the key of every row created here.
        /// </summary>
        public ProjectCommit Post(ProjectBasic model, int? groupModificationId = null)
        {
            // The validator is called before OrganizationLotId.Value is read below, since .Value
            // on a null id throws InvalidOperationException.
            if (!model.OrganizationLotId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Organization_CannotCreateLotWithoutOrganization);
            }

            // The check targets the organization lot, because the project lot is only created
            // inside the transaction below.
            permissionVerificator.Verify("registerRnd#edit", model.OrganizationLotId.Value, typeof(OrganizationLot));

            // За публичен потребител маркирането на групови промени е задължително
            if (userContext.IsPublicUser)
            {
                if (!groupModificationId.HasValue)
                {
                    validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
                }
            }

            // SaveChanges and Commit both sit inside the using block, so an exception thrown
            // before Commit leaves every row added here uncommitted.
            using (var transaction = context.BeginTransaction())
            {
                // The commit Id becomes the shared key: with commit.Id 42, the basic part, the
                // ProjectBasic model, the financing information and its part all get Id 42, and
                // both parts get EntityId 42.
                var commit = lotService.Create(userContext.UserId);
                commit.GroupModificationId = groupModificationId;

                var part = new ProjectBasicPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.New_Or_ModificationProposedAndPersisted
                };

                // Single requires exactly one ProjectLot with the commit's LotId; setting
                // ParentLotId links that lot to the organization lot.
                var projectLot = context.ProjectLots.Single(e => e.Id == commit.LotId);
                projectLot.ParentLotId = model.OrganizationLotId;

                model.Id = commit.Id;
                context.ProjectBasicParts.Add(part);
                context.ProjectBasics.Add(model);

                // The financing section starts empty, holding only the shared Id, so a new project
                // has both sections and their parts from the start.
                var detail = new ProjectFinancingInformation { Id = commit.Id };

                var projectFinancingInformationPart = new ProjectFinancingInformationPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.New_Or_ModificationProposedAndPersisted
                };

                context.ProjectFinancingInformations.Add(detail);
                context.ProjectFinancingInformationParts.Add(projectFinancingInformationPart);

                context.SaveChanges();
                transaction.Commit();

                return commit;
            }
        }

        /// <summary>
        /// Opens a modification from the lot's Actual commit. The validator is called when none
        /// exists; otherwise the new commit gets copies of all five parts and is saved at once.
        /// </summary>
        public ProjectCommit StartModification(int lotId)
        {
            // SingleOrDefault yields null when no Actual commit matches and throws
            // InvalidOperationException when more than one does.
            var modificationCommit = new ProjectCommit()
                .GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.LotId == lotId && e.State == CommitState.Actual);

            if (modificationCommit is null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }

            var commit = lotService.StartModification(lotId, userContext.UserId);

            // Whatever lotService.StartModification set, a modification opened here carries no
            // group modification id, unlike one created by Post.
            commit.GroupModificationId = null;

            // Single sections go through SinglePartService and collection sections through
            // PartService; each result replaces the matching navigation on the new commit.
            commit.ProjectBasicPart = SinglePartService.StartModification(modificationCommit.ProjectBasicPart);
            commit.ProjectFinancingInformationPart = SinglePartService.StartModification(modificationCommit.ProjectFinancingInformationPart);
            commit.ProjectTeamScientistParts = PartService.StartModification(modificationCommit.ProjectTeamScientistParts);
            commit.ProjectPartnerOrganizationParts = PartService.StartModification(modificationCommit.ProjectPartnerOrganizationParts);
            commit.ProjectPartnerScientistParts = PartService.StartModification(modificationCommit.ProjectPartnerScientistParts);

            // No transaction is opened here, so the commit and its copied parts are persisted by
            // this one SaveChanges.
            context.ProjectCommits.Add(commit);
            context.SaveChanges();
            return commit;
        }

        /// <summary>
        /// Parts of the open modification commit are cancelled first, then lotService cancels the
        /// commit, and a single SaveChanges writes all of it.
        /// </summary>
        public ProjectCommit CancelModification(int lotId)
        {
            var modificationCommit = lotService.GetModificationCommit(lotId);

            SinglePartService.CancelModification(modificationCommit.ProjectBasicPart, context);
            SinglePartService.CancelModification(modificationCommit.ProjectFinancingInformationPart, context);
            PartService.CancelModification(modificationCommit.ProjectTeamScientistParts, context);
            PartService.CancelModification(modificationCommit.ProjectPartnerOrganizationParts, context);
            PartService.CancelModification(modificationCommit.ProjectPartnerScientistParts, context);

            var commit = lotService.CancelModification(modificationCommit);
            context.SaveChanges();
            return commit;
        }

        /// <summary>
        /// Builds a commit from the lot's Deleted commit and copies all five parts onto it. Nothing
        /// here adds the result to the context or saves it.
        /// </summary>
        public ProjectCommit RevertEraseModification(int lotId, bool intermediate = false, int? userId = null)
        {
            // Single throws InvalidOperationException unless exactly one Deleted commit exists for
            // the lot.
            var deletedCommit = new ProjectCommit()
                .GetAggregateRootIncludes(context)
                .Single(e => e.LotId == lotId && e.State == CommitState.Deleted);

            ProjectCommit commit;

            if (intermediate)
            {
                // userId must have a value on this path, because .Value on a null userId throws
                // InvalidOperationException.
                commit = lotService.StartModificationRevertErase(lotId, userId.Value);
            }
            else
            {
                commit = lotService.RevertEraseModification(deletedCommit.LotId);
            }

            // Parts are copied from the Deleted commit, not from an Actual one, so the returned
            // commit starts from the deleted content.
            commit.ProjectBasicPart = SinglePartService.StartModification(deletedCommit.ProjectBasicPart);
            commit.ProjectFinancingInformationPart = SinglePartService.StartModification(deletedCommit.ProjectFinancingInformationPart);
            commit.ProjectTeamScientistParts = PartService.StartModification(deletedCommit.ProjectTeamScientistParts);
            commit.ProjectPartnerOrganizationParts = PartService.StartModification(deletedCommit.ProjectPartnerOrganizationParts);
            commit.ProjectPartnerScientistParts = PartService.StartModification(deletedCommit.ProjectPartnerScientistParts);

            return commit;
        }
    }
}
