/*
 * Controls the basic part of a financing organization commit, taking the shared part actions from
 * AuthorizedSinglePartController and overriding two of them. CancelModification undoes a pending
 * change to the part: a pending deletion is returned to Verified, and a modification is rolled
 * back to the entity held by the lot's ActualWithModification commit. Erase always ends in the
 * Part_CannotBeErased validation error after its permission checks. Failures are raised through
 * DomainValidator, and only a rolled-back modification writes an ActionWorkflow entry.
 */
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancingOrganizationModule.Models.Parts;

using LanriZa.Infrastructure.Permissions;
using System.Web.Http;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using System.Linq;


namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommit/FinancingOrganizationBasic")]
    public class FinancingOrganizationBasicController : AuthorizedSinglePartController<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationBasicPart, FinancingOrganizationBasic>
    {
        /// <summary>
        /// Used to raise the SystemErrorCode failures in both overrides.
        /// </summary>
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancingOrganizationBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService)
             : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }


        /// <summary>
        /// Both inherited checks run before any data is read: the edit permission for the part,
        /// then VerifyGroupModificationAuthor.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);

            VerifyGroupModificationAuthor(id);

            // Only parts in the Modified or Deleted state can be cancelled, and Single throws for
            // any other state or an unknown id.
            var part = new FinancingOrganizationBasicPart().GetAggregateRootIncludes(context)
                .Single(e => e.Id == id && (e.State == PartState.Modified || e.State == PartState.Deleted));

            // A deletion only changed the state, so setting it back to Verified is enough, with no
            // entity swap and no workflow entry.
            if (part.State == PartState.Deleted)
            {
                part.State = PartState.Verified;
                context.SaveChanges();
                GetCustomLogic(part.Entity);
                return Ok(part);
            }

            // The commit is found by the part's own Id, so the part and its commit must share a
            // key.
            var currentCommit = context.Set<FinancingOrganizationCommit>().Single(e => e.Id == part.Id);
            // The earlier version lives in the same lot's commit in the ActualWithModification
            // state, and that commit's part holds the entity to restore.
            var previousCommit = context.Set<FinancingOrganizationCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            var previousPart = new FinancingOrganizationBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);

            if (previousPart == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The modified entity is removed before the part is pointed at the previous commit's
            // entity. Both the navigation property and EntityId are set so the reference stays
            // consistent on save.
            EntityService.RemoveComplexEntity(part.Entity, context, false);
            part.State = PartState.Verified;
            part.Entity = previousPart.Entity;
            part.EntityId = previousPart.EntityId;
            context.SaveChanges();
            // Custom logic runs on the restored entity after saving, so the returned part carries
            // the same extra data as other responses.
            GetCustomLogic(part.Entity);

            var actionWorkflow = new ActionWorkflow
            {
                FinancingOrganizationLotId = currentCommit.LotId,
                Note = $"FinancingOrganizationCommit:FinancingOrganizationBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);

            return Ok(part);
        }

        /// <summary>
        /// Erasing a basic part is not allowed. The permission and author checks still run first,
        /// so an unauthorized caller gets that failure rather than the erase error.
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
