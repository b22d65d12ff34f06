/*
 * Serves the basic-data part of a complex commit over HTTP on top of the generic single-part
 * controller. GetCustomLogic attaches the actual commits of the three coordinator organizations to
 * an entity before it is returned. CancelModification rolls back a pending part in one of two
 * ways: it clears a pending delete, or it removes the pending entity and points the part back at
 * the entity of the lot's commit in state ActualWithModification. It then saves and records an
 * ActionWorkflow entry. Erase runs the same permission and authorship checks, then reports
 * Part_CannotBeErased.
 */
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Dtos;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.Services;

namespace LanriZa.ComplexModule
{
    [RoutePrefix("api/ComplexCommit/ComplexBasic")]
    public class ComplexBasicController : AuthorizedSinglePartController<ComplexLot
        , ComplexCommit
        , ComplexBasicPart
        , ComplexBasic>
    {
        /// <summary>
        /// Raises the domain errors used by CancelModification and Erase.
        /// </summary>
        private readonly DomainValidator validator;

        /// <summary>
        /// The base also receives this service; this class keeps its own reference to log a
        /// cancelled modification.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;

        public ComplexBasicController(RisDbContext context
            , PermissionVerificator permissionVerificator
            , DomainValidator validator
            , ActionWorkflowService actionWorkflowService) : base(context,
            permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Each coordinator lot id is resolved only when it has a value, through
        /// CustomLogicService.GetActualCommit with the flag true; a null lot id leaves the matching
        /// commit property as it is.
        /// </summary>
        protected override void GetCustomLogic(ComplexBasic entity)
        {
            if (entity.OrganizationCoordinatorLotId.HasValue)
                entity.OrganizationCoordinatorCommit =
                    CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationCoordinatorLotId, true,
                        context);

            if (entity.OrganizationFinancialCoordinatorLotId.HasValue)
                entity.OrganizationFinancialCoordinatorCommit =
                    CustomLogicService.GetActualCommit<OrganizationCommit>(
                        entity.OrganizationFinancialCoordinatorLotId, true, context);

            if (entity.OrganizationScientificCoordinatorLotId.HasValue)
                entity.OrganizationScientificCoordinatorCommit =
                    CustomLogicService.GetActualCommit<OrganizationCommit>(
                        entity.OrganizationScientificCoordinatorLotId, true, context);
        }


        /// <summary>
        /// The id is a part id, and the part must be Pending or PendingDeleting; any other state
        /// gives Single no match, and it throws.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);
            var part = new ComplexBasicPart().GetAggregateRootIncludes(context)
                .Single(e => e.Id == id && (e.State == PartState.Pending || e.State == PartState.PendingDeleting));

            // A pending delete keeps its entity, so resetting the state to Unchanged is the whole
            // rollback.
            if (part.State == PartState.PendingDeleting)
            {
                part.State = PartState.Unchanged;
                context.SaveChanges();
                GetCustomLogic(part.Entity);
                return Ok(part);
            }


            // The commit is looked up by the part's own id, because the part is a one-to-one child
            // that shares its commit's key.
            var currentCommit = context.Set<ComplexCommit>().Single(e => e.Id == part.Id);
            // The version to restore is the lot's commit in state ActualWithModification;
            // SingleOrDefault throws if the lot has more than one.
            var previousCommit = context.Set<ComplexCommit>()
                .SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);
            // Without that earlier version there is nothing to fall back to, so the cancellation
            // is refused.
            if (previousCommit == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);

            // The earlier part is found by the earlier commit's id, again because part and commit
            // share a key.
            var previousPart = new ComplexBasicPart().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.Id == previousCommit.Id);
            if (previousPart == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            // The pending entity is removed before the part is repointed, after which both parts
            // refer to the earlier entity and its id.
            EntityService.RemoveComplexEntity(part.Entity, context, false);
            part.State = PartState.Unchanged;
            part.Entity = previousPart.Entity;
            part.EntityId = previousPart.EntityId;
            // The custom logic runs after saving, so the restored entity is returned with its
            // coordinator commits filled in.
            context.SaveChanges();
            GetCustomLogic(part.Entity);
            // The note records the cancelled part id and the lot id for the lot's workflow
            // history.
            var actionWorkflow = new ActionWorkflow
            {
                ComplexLotId = currentCommit.LotId,
                Note =
                    $"ComplexCommit:ComplexBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);
            return Ok(part);
        }

        /// <summary>
        /// Erase is refused for the basic part even after the permission and group-authorship
        /// checks pass.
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
