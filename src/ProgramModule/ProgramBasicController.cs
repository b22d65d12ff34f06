/*
 * Web API controller for the basic part of a program commit, built on the shared single-part
 * controller base. It overrides cancelling a modification. A NotActualEdited part just drops back
 * to NotActual. Otherwise the part is pointed back at the entity of the lot's
 * ActualWithModification commit, and an action workflow entry is recorded. Erasing is refused
 * after the permission and author checks. Each returned entity gets its financing organization's
 * actual commit through GetCustomLogic.
 */
using AbInfrastructure.EntityData;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Services;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProgramModule.Models;
using LanriZa.ActionWorkflows.Models;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramCommit/ProgramBasic")]
    public class ProgramBasicController : AuthorizedSinglePartController<ProgramLot, ProgramCommit, ProgramBasicPart, ProgramBasic>
    {
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;
        public ProgramBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService) :
                   base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Permission and modification-author checks run before any data is read. Only parts in
        /// Commited or NotActualEdited state are accepted, and Single throws for any other state or
        /// an unknown id.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            ProgramBasicPart part = new ProgramBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == id && (e.State == PartState.Commited || e.State == PartState.NotActualEdited));

            // A NotActualEdited part only needs its state reset, so this path does no entity swap
            // and writes no workflow record.
            if (part.State == PartState.NotActualEdited)
            {
                part.State = PartState.NotActual;
                context.SaveChanges();
                GetCustomLogic(part.Entity);

                return Ok(part);
            }

            // The lookup uses part.Id as a ProgramCommit id, so it depends on the part and its
            // commit sharing the same id.
            ProgramCommit currentCommit = context.Set<ProgramCommit>().Single(e => e.Id == part.Id);

            // The earlier version is the lot's commit in ActualWithModification state.
            // SingleOrDefault throws if the lot has more than one such commit.
            ProgramCommit previousCommit = context.Set<ProgramCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            ProgramBasicPart previousPart = new ProgramBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);

            if (previousPart == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The current entity is removed before the part is re-pointed. After the swap, the
            // part and previousPart reference the same entity.
            EntityService.RemoveComplexEntity(part.Entity, context, false);

            part.State = PartState.NotActual;
            part.Entity = previousPart.Entity;
            part.EntityId = previousPart.EntityId;

            context.SaveChanges();
            GetCustomLogic(part.Entity);

            // The audit entry ties the cancellation to the lot. It is created after SaveChanges,
            // so it only follows a stored revert.
            ActionWorkflow workflow = new ActionWorkflow
            {
                ProgramLotId = currentCommit.LotId,
                Note = $"ProgramCommit:ProgramBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(workflow);
            return Ok(part);
        }

        /// <summary>
        /// After the permission and author checks, this always calls ThrowErrorMessage with
        /// Part_CannotBeErased.
        /// </summary>
        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);

            VerifyGroupModificationAuthor(id);

            validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);

            return Ok();
        }

        /// <summary>
        /// Sets FinancingOrganizationCommit to the actual commit for FinancingOrganizationLotId.
        /// The entity is left unchanged when no lot id is set.
        /// </summary>
        protected override void GetCustomLogic(ProgramBasic entity)
        {
            if (entity.FinancingOrganizationLotId.HasValue)
            {
                entity.FinancingOrganizationCommit = CustomLogicService.GetActualCommit<FinancingOrganizationModule.Models.FinancingOrganizationCommit>(entity.FinancingOrganizationLotId, true, context);
            }
        }
    }
}
