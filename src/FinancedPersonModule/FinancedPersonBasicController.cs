/*
 * Web API actions for the basic data of a financed person inside a commit, where a part and its
 * commit share the same Id. Each action first checks the "registerRnd#edit" permission and
 * group-modification authorship for that Id. Returned entities go through GetCustomLogic. Edits
 * and cancellations save through the shared context and then write an ActionWorkflow entry tagged
 * with the lot id. Erasing is refused.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData;
using LanriZa.FinancedPersonModule.Models;

namespace LanriZa.FinancedPersonModule
{
    [RoutePrefix("api/FinancedPersonCommit/FinancedPersonBasic")]
    public class FinancedPersonBasicController : AuthorizedSinglePartController<FinancedPersonLot, FinancedPersonCommit, FinancedPersonBasicPart, FinancedPersonBasic>
    {
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedPersonBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Hook run on each FinancedPersonBasic before it is returned; here it calls HideUin on the
        /// entity.
        /// </summary>
        protected override void GetCustomLogic(FinancedPersonBasic entity)
        {
            entity.HideUin();
        }

        public override IHttpActionResult GetHistory(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            var commitEntity = new FinancedPersonCommit().GetAggregateRootIncludes(context).Single(e => e.Id == id);
            // Lists every edited or group-edited basic part of the same lot, newest commit Number
            // first, pairing each part with its commit by the shared Id.
            var history = (from commit in new FinancedPersonCommit().GetAggregateRootIncludes(context)
                           join part in new FinancedPersonBasicPart().GetAggregateRootIncludes(context) on commit.Id equals part.Id
                           where commit.LotId == commitEntity.LotId && (part.State == PartState.Edited || part.State == PartState.GroupEdited)
                           orderby commit.Number descending
                           select new HistoryPartResult<FinancedPersonCommit, FinancedPersonBasicPart, FinancedPersonBasic>
                           {
                               commit = commit,
                               part = part
                           }).ToList();
            // The join projection does not carry the Entity include, so each part is reloaded with
            // its entity before HideUin runs on it.
            foreach (var item in history)
            {
                item.part = new FinancedPersonBasicPart().GetAggregateRootIncludes(context).Where(c => c.Id == item.part.Id).Single();
                item.part.Entity.HideUin();
            }

            return Ok(history);
        }

        public override IHttpActionResult PutEntity(int partId, FinancedPersonBasic entity)
        {
            VerifyPermissionByPartId("registerRnd#edit", partId);
            VerifyGroupModificationAuthor(partId);
            // The part must match both ids and still be Edited, otherwise Single throws before
            // anything changes.
            var part = new FinancedPersonBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == partId && e.Entity.Id == entity.Id && e.State == PartState.Edited);
            // Uniqueness is checked on trimmed values across all stored rows, but keeping the
            // part's own value passes: with "123" stored on this part, sending "123 " is allowed,
            // while sending "456" is rejected if any row holds "456".
            if (context.Set<FinancedPersonBasic>().Any(e => e.Uic.Trim() == entity.Uic.Trim())
                && entity.Uic.Trim() != part.Entity.Uic.Trim())
            {
                validator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
            }
            // An incoming Uic containing an asterisk is treated as unchanged and the stored value
            // is kept.
            if (entity.Uic.Contains("*")) { entity.Uic = part.Entity.Uic; }
            part.Entity.UpdateEntity(entity, context);
            context.SaveChanges();
            var result = new FinancedPersonBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == part.Id);

            // Commit Id equals part Id, so partId finds the commit whose LotId goes into the log
            // entry.
            var lot = context.Set<FinancedPersonCommit>().Single(e => e.Id == partId);
            var actionWorkflow = new ActionWorkflows.Models.ActionWorkflow()
            {
                FinancedPersonLotId = lot.LotId,
                Note = $"FinancedPersonCommit:FinancedPersonBasic:PutEntity: Редактиране на обстоятелство с commitId/partId - {partId}, към партида с lotId - {lot.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);
            GetCustomLogic(part.Entity);

            return Ok(result);
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            var part = new FinancedPersonBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == id && (e.State == PartState.Edited || e.State == PartState.GroupEdited));

            // A group-edited part is only marked Disposed; its entity stays and no workflow entry
            // is written.
            if (part.State == PartState.GroupEdited)
            {
                part.State = PartState.Disposed;
                context.SaveChanges();
                GetCustomLogic(part.Entity);
                return Ok(part);
            }

            var currentCommit = context.Set<FinancedPersonCommit>().Single(e => e.Id == part.Id);
            // The lot's commit in ActualWithModification state supplies the data to restore;
            // SingleOrDefault throws if the lot has more than one.
            var previousCommit = context.Set<FinancedPersonCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            var previousPart = new FinancedPersonBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);
            if (previousPart == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The edited entity is removed, then the part is marked Disposed and pointed at the
            // previous entity and EntityId, all saved by one SaveChanges.
            part.Entity.RemoveComplexEntity(context);

            part.State = PartState.Disposed;
            part.Entity = previousPart.Entity;
            part.EntityId = previousPart.EntityId;

            context.SaveChanges();

            var actionWorkflow = new ActionWorkflows.Models.ActionWorkflow()
            {
                FinancedPersonLotId = currentCommit.LotId,
                Note = $"FinancedPersonCommit:FinancedPersonBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflow);
            GetCustomLogic(part.Entity);

            return Ok(part);
        }

        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Erasing is refused even after both checks pass.
            validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);
            return Ok();
        }
    }
}
