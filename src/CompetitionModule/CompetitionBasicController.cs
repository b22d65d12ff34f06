/*
 * Serves the basic part of a competition commit and adds three things to the generic single-part
 * endpoints. It fills in the financing organization's current commit on each entity it returns,
 * and it refuses to erase the part. Its own cancel either clears an erase mark or swaps the
 * modified entity back to the one held by the lot's previous actual commit. In that second case it
 * logs an action-workflow entry.
 */
using System;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.CompetitionModule
{
    [RoutePrefix("api/CompetitionCommit/CompetitionBasic")]
    public class CompetitionBasicController:
        Infrastructure.RegisterServices.AuthorizedSinglePartController<CompetitionLot, CompetitionCommit, CompetitionBasicPart, CompetitionBasic>
    {
        private readonly DomainValidator validator;
        /// <summary>
        /// Kept here as well as passed to the base, because CancelModification writes its own
        /// workflow entry.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;

        public CompetitionBasicController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Fills the financing organization commit navigation from FinancingOrganizationLotId so
        /// that responses carry it. An entity without that id is returned unchanged.
        /// </summary>
        protected override void GetCustomLogic(CompetitionBasic entity)
        {
            if(entity.FinancingOrganizationLotId.HasValue)
            {
                entity.FinancingOrganizationCommit =
                    Services.CustomLogicService.GetActualCommit<FinancingOrganizationModule.Models.FinancingOrganizationCommit>(
                    entity.FinancingOrganizationLotId, true, context);
            }
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Single fails unless exactly one part with this id is pending, either as a
            // modification or as an erase mark.
            var part = new CompetitionBasicPart().GetAggregateRootIncludes(context)
                .Single(e => e.Id == id && (e.State == PartState.Modification || e.State == PartState.EraseModification));

            // An erase mark only changes the state, so clearing it restores Actual with the same
            // entity and writes no workflow entry.
            if (part.State == PartState.EraseModification)
            {
                part.State = PartState.Actual;
                context.SaveChanges();

                GetCustomLogic(part.Entity);
                return Ok(part);
            }

            // Parts share their commit's Id, so the commit is found by the part id.
            var currentCommit = context.Set<CompetitionCommit>().Single(e => e.Id == part.Id);
            // Looks for the lot's commit that stayed actual while this modification was open.
            // Without it there is no entity to fall back to, so the cancel is refused with
            // Part_CannotBeDeleted.
            var previousCommit = context.Set<CompetitionCommit>()
                .SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);
            if (previousCommit == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);

            var previousPart = new CompetitionBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);
            if (previousPart == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            // The modified entity is removed before the part is repointed. Afterwards both parts
            // reference the previous commit's entity row.
            EntityService.RemoveComplexEntity(part.Entity, context, false);

            part.State = PartState.Actual;
            part.Entity = previousPart.Entity;
            part.EntityId = previousPart.EntityId;
            context.SaveChanges();

            // Reloads the financing organization commit for the restored entity before it is
            // returned.
            GetCustomLogic(part.Entity);

            // Logs the rejected change against the lot, naming the cancelled commit/part id and
            // the lot id.
            var workflow = new ActionWorkflow
            {
                CompetitionLotId = currentCommit.LotId,
                Note =$"CompetitionCommit:CompetitionBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };

            actionWorkflowService.Create(workflow);

            return Ok(part);
        }

        /// <summary>
        /// Once the permission and author checks pass, erasing the basic part is refused with
        /// Part_CannotBeErased.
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
