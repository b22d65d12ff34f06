/*
 * Serves the single basic-data part of a scientist commit, which holds the person's UIN, and
 * controls who can see and change that UIN. GetCustomLogic and GetHistory mask the UIN with
 * HideUin unless the caller is a non-public user holding registerRnd#edit. Edits first check edit
 * permission and VerifyGroupModificationAuthor, then require the UIN to be present and unique
 * across commits, save, and log an action workflow entry. Cancelling a modification either
 * restores a deleted part or swaps back the entity of the lot's ActualWithModification commit.
 * Erase never reaches the base erase.
 */
using System;
using System.Data.Entity;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using System.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistBasic")]
    public class ScientistBasicController : AuthorizedSinglePartController<ScientistLot, ScientistCommit, ScientistBasicPart, ScientistBasic>
    {
        private readonly DomainValidator validator;
        private readonly UserContext userContext;
        private readonly ActionWorkflowService actionWorkflowService;
        public ScientistBasicController(RisDbContext context,
            PermissionVerificator permissionVerificator,
            DomainValidator validator,
            UserContext userContext, 
            ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.validator = validator;
            this.userContext = userContext;
            this.actionWorkflowService = actionWorkflowService;
        }

        public override IHttpActionResult GetHistory(int id)
        {
            VerifyPermissionByPartId("registerRnd#read", id);            
            // The id is used as a commit id here; Single throws if no such commit exists.
            ScientistCommit commitEntity = new ScientistCommit().GetAggregateRootIncludes(context).Single(e => e.Id == id);
            var query = new ScientistCommit().GetAggregateRootIncludes(context);

            var query1 = new ScientistBasicPart().GetAggregateRootIncludes(context);

            
            // A part shares its Id with its commit, so the join pairs each commit with its own
            // basic part. Only commits of the same lot whose part was changed or deleted are kept,
            // newest commit number first.
            var result = query
                .Join(query1, commit => commit.Id, part => part.Id, (commit, part) => new
                {
                    commit,
                    part
                })
                .Where(r => r.commit.LotId == commitEntity.LotId && (r.part.State == PartState.PropertyChanged || r.part.State == PartState.Deleted))
                .OrderByDescending(a => a.commit.Number)
                .Select(h => new HistoryPartResult<ScientistCommit, ScientistBasicPart, ScientistBasic>()
                {
                    commit = h.commit,
                    part = h.part
                }).ToList();

            // Editors outside the public role get the history as loaded, with UINs visible.
            if (userContext.IsPublicUser == false && userContext.Permissions.Any(e => e.Equals("registerRnd#edit")))
            {
                return Ok(result);
            }
            foreach (var item in result)
            {
                // Each history part is reloaded with its aggregate includes and then masked with
                // HideUin.
                item.part = new ScientistBasicPart().GetAggregateRootIncludes(context).Where(c => c.Id == item.part.Id).Single();
                item.part.Entity.HideUin();
            }
            return Ok(result);
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);
            // Only a part that is under modification (PropertyChanged) or marked Deleted can be
            // cancelled; Single throws for any other state or a missing id.
            var part = new ScientistBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == id && (e.State == PartState.PropertyChanged || e.State == PartState.Deleted));
            // A deletion mark is undone by resetting the state alone, leaving the entity
            // untouched; this path writes no action workflow entry.
            if (part.State == PartState.Deleted)
            {
                part.State = PartState.Unchanged;
                context.SaveChanges();
                GetCustomLogic(part.Entity);

                return Ok(part);
            }
               
            // The lot's previous version is its commit in state ActualWithModification;
            // SingleOrDefault throws if the lot has more than one.
            var currentCommit = context.Set<ScientistCommit>().Single(e => e.Id == part.Id);
            var previousCommit = context.Set<ScientistCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State ==
                CommitState.ActualWithModification);

            if (previousCommit == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);

            var previousEntity = new ScientistBasicPart().GetAggregateRootIncludes(context).SingleOrDefault(e => e.Id == previousCommit.Id);
            if (previousEntity == null)
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);

            // The modified copy is removed and the part is pointed at the previous commit's
            // entity, so both commits then share that entity and the part returns to Unchanged.
            EntityService.RemoveComplexEntity(part.Entity, context);

            part.State = PartState.Unchanged;
            part.Entity = previousEntity.Entity;
            part.EntityId = previousEntity.EntityId;

            context.SaveChanges();
            // Masking runs after SaveChanges, so that save stores the unmasked UIN.
            GetCustomLogic(part.Entity);

            // The note records the part id and the lot id of the cancelled change.
            var actionWorkflows = new ActionWorkflow()
            {
                ScientistLotId = currentCommit.LotId,
                Note =
                    $"ScientistCommit:ScientistBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflows);


            return Ok(part);
        }

        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);
            // Permission and authorship checks run first, so a caller who fails them is refused on
            // those grounds rather than with Part_CannotBeErased.
            validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);
            return Ok();
        }

        protected override void GetCustomLogic(ScientistBasic entity)
        {
            // Only a non-public user holding registerRnd#edit sees the UIN unmasked; otherwise the
            // entity is changed in place.
            if (userContext.IsPublicUser == false && userContext.Permissions.Any(e => e.Equals("registerRnd#edit")))
            {
                return;
            }

            entity.HideUin();
        }

        public override IHttpActionResult PutEntity(int partId, ScientistBasic entity)
        {
            VerifyPermissionByPartId("registerRnd#edit", partId);
            VerifyGroupModificationAuthor(partId);
            // The part must be under modification and its entity must have the same Id as the
            // incoming one; otherwise Single throws.
            var part = new ScientistBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == partId && e.Entity.Id == entity.Id && e.State == PartState.PropertyChanged);
          
            // The duplicate search runs only when the trimmed UIN changes. With a stored "123", an
            // incoming " 123" skips the search, while an incoming "456" is searched among commits
            // in Actual, Draft, Modification or Deleted state, comparing trimmed values.
            if (!string.IsNullOrWhiteSpace(entity.Uic))
                if (entity.Uic?.Trim() != part.Entity?.Uic?.Trim())
                {
                    if (context.Set<ScientistCommit>().Include(e => e.ScientistBasicPart.Entity)
                        .Where(e =>
                            e.State == CommitState.Actual ||
                            e.State == CommitState.Draft ||
                            e.State == CommitState.Modification ||
                            e.State == CommitState.Deleted)
                        .Where(e => e.ScientistBasicPart.Entity.Uic != null)
                        .Where(e => e.ScientistBasicPart.Entity.Uic.Trim() == entity.Uic.Trim()).Any())
                        validator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
                }

            // A blank or whitespace-only UIN is rejected here, after the duplicate check, which
            // skips such values.
            if (string.IsNullOrEmpty(entity.Uic) || string.IsNullOrEmpty(entity.Uic.Trim()))
                validator.ThrowErrorMessage(SystemErrorCode.Person_UicEmpty);

            // A UIN containing an asterisk is taken as unchanged and is replaced by the stored
            // value before the update.
            if (entity.Uic.Contains("*"))
            {
                entity.Uic = part.Entity.Uic;
            }

            EntityService.UpdateEntity(part.Entity, entity, context);
            context.SaveChanges();
            // The part is reloaded with its includes to form the response.
            var partResult = new ScientistBasicPart().GetAggregateRootIncludes(context).Single(e => e.Id == part.Id);

            GetCustomLogic(part.Entity);

            var currentCommit = context.Set<ScientistCommit>().Single(e => e.Id == partId);

            var actionWorkflows = new ActionWorkflow()
            {
                ScientistLotId = currentCommit.LotId,
                Note =
                    $"ScientistCommit:ScientistBasic:PutEntity: Редактиране на обстоятелство с commitId/partId - {partId}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(actionWorkflows);


            return Ok(partResult);
        }
    }
}
