/*
 * Handles the basic part of result commits, overriding two inherited actions and filling linked
 * commits for display. CancelModification undoes a pending change to a part. A part marked Deleted
 * is simply restored. A modified part gets back the entity of the lot's ActualWithModification
 * commit and its own entity graph is removed, after which a workflow note is recorded. Erase is
 * refused, and GetCustomLogic attaches the current commits that the entity references.
 */
using System;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using LanriZa.Services;

namespace LanriZa.ResultModule
{
    [RoutePrefix("api/ResultCommit/ResultBasic")]
    public class ResultBasicController : AuthorizedSinglePartController<ResultLot, ResultCommit, ResultBasicPart, ResultBasic>
    {
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public ResultBasicController(RisDbContext context,
            PermissionVerificator permissionVerificator,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);
            // Single expects exactly one part with this id in Modification or Deleted state and
            // throws otherwise, so cancelling an Actual part fails here.
            var part = new ResultBasicPart().GetAggregateRootIncludes(context).Single(e =>
                e.Id == id && (e.State == PartState.Modification || e.State == PartState.Deleted));
            // This branch restores the part without touching any entity and writes no workflow
            // note.
            if (part.State == PartState.Deleted)
            {
                part.State = PartState.Actual;
                context.SaveChanges();
                GetCustomLogic(part.Entity);
                return Ok(part);
            }
            // A part and its commit share the same id, which is how the part's lot is found.
            var currentCommit = context.Set<ResultCommit>().Single(e => e.Id == part.Id);
            var previousCommit =
                context.Set<ResultCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);
            if(previousCommit == null)
            {
                this.validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }
            var prevPart = new ResultBasicPart().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.Id == previousCommit.Id);
            if(prevPart == null)
            {
                this.validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The modification's own entity graph is dropped and the part is re-pointed at the
            // previous part's entity, so both parts then refer to that one entity.
            EntityService.RemoveComplexEntity(part.Entity, context, false);
            part.State = PartState.Actual;
            part.Entity = prevPart.Entity;
            part.EntityId = prevPart.EntityId;
            context.SaveChanges();
            // Linked commits are filled after saving, on the entity that is returned to the
            // caller.
            GetCustomLogic(part.Entity);
            var actionWorkflow = new ActionWorkflow
            {
                ResultLotId = currentCommit.LotId,
                Note = $@"ResultCommit:ResultBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);
            return Ok(part);
        }

        public override IHttpActionResult Erase(int id)
        {
            this.VerifyPermissionByPartId("registerRnd#edit", id);
            this.VerifyGroupModificationAuthor(id);
            // Erasing a basic part is refused in every case; the validator reports
            // Part_CannotBeErased after the usual checks.
            this.validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);
            return this.Ok();
        }

        protected override void GetCustomLogic(ResultBasic entity)
        {
            // Each optional lot reference that is set gets its current commit loaded; a null lot
            // id leaves the matching commit unset.
            if (entity.OrganizationLotId.HasValue)
            {
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, true, context);
            }

            if (entity.ProjectLotId.HasValue)
            {
                entity.ProjectCommit = CustomLogicService.GetActualCommit<ProjectCommit>(entity.ProjectLotId, true, context);
            }

            if (entity.PurposeLotId.HasValue)
            {
                entity.PurposeCommit = CustomLogicService.GetActualCommit<PurposeCommit>(entity.PurposeLotId, true, context);
            }
        }
    }
}
