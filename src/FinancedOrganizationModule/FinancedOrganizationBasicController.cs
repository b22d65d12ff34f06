/*
 * Web API controller for the basic part of a financed-organization commit, built on
 * AuthorizedSinglePartController and overriding two of its actions. CancelModification checks the
 * edit permission and the group-modification author. It then either resets a Temporary part, or,
 * for a New part, deletes its entity and points the part at the entity of the lot's
 * ActualWithModification commit, saves, runs GetCustomLogic and logs an ActionWorkflow entry.
 * Erase runs the same checks, then reports Part_CannotBeErased.
 */
using System.Linq;
using AbInfrastructure.EntityData;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Infrastructure.WebApi;
using LanriZa.FinancedOrganizationModule.Models;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancedOrganizationModule
{
    [RoutePrefix("api/FinancedOrganizationCommit/FinancedOrganizationBasic")]
    public class FinancedOrganizationBasicController : AuthorizedSinglePartController<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationBasicPart, FinancedOrganizationBasic>
    {
        private readonly DomainValidator validator;
        /// <summary>
        /// Kept here as well as passed to the base, so CancelModification can log its
        /// ActionWorkflow entry.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedOrganizationBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Undoes a pending change to the basic part. A Temporary part is only reset; a New part is
        /// replaced by the entity of the ActualWithModification commit in the same lot.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);

            VerifyGroupModificationAuthor(id);

            // Single throws when no part with this id is in state New or Temporary, so an
            // Unchanged part cannot be cancelled here.
            var part = new FinancedOrganizationBasicPart()
                .GetAggregateRootIncludes(context)
                .Single(e => (e.Id == id) && ((e.State == PartState.New)||(e.State == PartState.Temporary)));

            // A Temporary part keeps its entity; only its state goes back to Unchanged.
            if (part.State == PartState.Temporary)
            {
                part.State = PartState.Unchanged;
                context.SaveChanges();

                GetCustomLogic(part.Entity);

                return Ok(part);
            }

            // The part's Id is used as the commit Id, so a part and its commit share a key; the
            // same convention finds the previous commit's part below.
            var currentCommit = context.Set<FinancedOrganizationCommit>().Single(e => e.Id == part.Id);
            // SingleOrDefault throws if more than one commit in the lot is ActualWithModification, so
            // at most one is expected.
            var previousCommit = context.Set<FinancedOrganizationCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            // With no ActualWithModification commit there is nothing to restore, so the change is
            // refused rather than leaving the part empty.
            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            var previousEntity = new FinancedOrganizationBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);

            if (previousEntity == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The New entity is removed before the part is repointed, and the single SaveChanges
            // below writes both changes together.
            EntityService.RemoveComplexEntity(part.Entity, context);

            part.State = PartState.Unchanged;
            // From here the part refers to the same entity row as the ActualWithModification
            // commit's part.
            part.Entity = previousEntity.Entity;
            part.EntityId = previousEntity.EntityId;

            context.SaveChanges();

            GetCustomLogic(part.Entity);

            // The note records the cancelled commit/part id and the lot id.
            var actionWorkflow = new ActionWorkflow()
            {
                FinancedOrganizationLotId = currentCommit.LotId,
                Note = $"FinancedOrganizationCommit:FinancedOrganizationBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };

            actionWorkflowService.Create(actionWorkflow);

            return Ok(part);
        }


        /// <summary>
        /// Overrides the base Erase without calling it; after the permission and author checks it
        /// only reports Part_CannotBeErased.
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
