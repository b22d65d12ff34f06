/*
 * Serves the basic-data section of an organization commit through the generic single-part
 * controller and changes two of its behaviors. Entities read back are given the actual commit of
 * their parent organization lot, when they have one. Cancelling a submitted change puts back the
 * basic data held by the lot's commit in the ActualWithModification state, while a rejected change
 * is simply marked erased. Direct erasing is refused.
 */
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;
using LanriZa.Services;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationBasic")]
    public class OrganizationBasicController : AuthorizedSinglePartController<OrganizationLot, OrganizationCommit, OrganizationBasicPart, OrganizationBasic>
    {
        /// <summary>
        /// Kept so that CancelModification and Erase can report domain errors such as
        /// Part_CannotBeDeleted.
        /// </summary>
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;
        public OrganizationBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Fills in the parent organization's actual commit when OrganizationLotId is set. Entities
        /// with no parent lot keep OrganizationCommit untouched.
        /// </summary>
        protected override void GetCustomLogic(OrganizationBasic entity)
        {
            if (entity.OrganizationLotId.HasValue)
            {
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, true, context);
            }
        }

        /// <summary>
        /// The permission check and the modification-author check run before the part is loaded.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Single throws unless exactly one part has this id and is in the Submitted or
            // Rejected state, so parts in any other state cannot be cancelled.
            var part = new OrganizationBasicPart().GetAggregateRootIncludes(context)
                .Single(e => e.Id == id && (e.State == PartState.Submitted || e.State == PartState.Rejected));


            // A rejected change has nothing to roll back, so it is only marked Erased and returned
            // without touching its entity.
            if (part.State == PartState.Rejected)
            {
                part.State = PartState.Erased;

                context.SaveChanges();

                GetCustomLogic(part.Entity);

                return Ok(part);
            }

            // Finds the commit by the part's id, so this code relies on a part and its commit
            // sharing the same id.
            var currentCommit = context.Set<OrganizationCommit>().Single(e => e.Id == part.Id);

            // The lot's previous version is its commit in the ActualWithModification state.
            // SingleOrDefault throws if the lot has more than one such commit.
            var previousCommit = context.Set<OrganizationCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            var previousCommitPart = new OrganizationBasicPart().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.Id == previousCommit.Id);

            if (previousCommitPart == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // Deletes the submitted entity graph, then points the erased part at the previous
            // version's entity so the lot shows the earlier basic data again.
            EntityService.RemoveComplexEntity(part.Entity, context);

            part.State = PartState.Erased;
            part.Entity = previousCommitPart.Entity;
            part.EntityId = previousCommitPart.EntityId;

            // Saving happens before the workflow entry is written, so the cancellation is logged
            // only once it has been stored.
            context.SaveChanges();

            GetCustomLogic(part.Entity);

            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                OrganizationLotId = currentCommit.LotId,
                Note = $"OrganizationCommit:OrganizationBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);

            return Ok(part);
        }

        /// <summary>
        /// Permission and authorship are checked first, then the validator reports
        /// Part_CannotBeErased for every part.
        /// </summary>
        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);

            return Ok();
        }
    }
}
