/*
 * Manages the lifecycle of a financed-person lot: creating it with its first commit and basic
 * data, listing its commit history, deleting it, and moving commits through modification, erase
 * and revert-erase states. State changes are delegated to LotService or FinancedPersonLotService;
 * the controller then adjusts fields on the returned commit and saves through the shared
 * RisDbContext. Erase and revert-erase rebuild the new commit's four part groups from a source
 * commit in a given state. Every action first checks registerRnd#read or registerRnd#edit, either
 * for the lot or for internal users.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Lots.FinancedPersonModule;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.FinancedPersonModule
{
    [Authorize]
    [RoutePrefix("api/FinancedPersonLot")]
    public class FinancedPersonLotController : ApiController
    {
        private readonly RisDbContext context;
        /// <summary>
        /// A separate context, used here only to look up the user who made each commit.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly LotService<FinancedPersonLot, FinancedPersonCommit> lotService;
        private readonly UserContext userContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly FinancedPersonLotService financedPersonLotService;
        private readonly DomainValidator domainValidator;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedPersonLotController(
            RisDbContext context,
            EmsDbContext emsContext,
            LotService<FinancedPersonLot, FinancedPersonCommit> lotService,
            UserContext userContext,
            PermissionVerificator permissionVerificator,
            FinancedPersonLotService financedPersonLotService,
            DomainValidator domainValidator,
            ActionWorkflowService actionWorkflowService
           )
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.financedPersonLotService = financedPersonLotService;
            this.domainValidator = domainValidator;
            this.actionWorkflowService = actionWorkflowService;
        }

        [HttpGet]
        [Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            permissionVerificator.Verify("registerRnd#read", id, typeof(FinancedPersonLot));

            // Commits without a number come first, because sorting the null test in descending
            // order puts true before false. Numbered commits follow from highest down, so numbers
            // 1, null, 3 come out as null, 3, 1. AsNoTracking keeps the CommitUser assignments
            // below out of change tracking.
            var commits = context.FinancedPersonCommits
                .Where(e => e.LotId == id)
                .Include(e => e.FinancedPersonBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number)
                .AsNoTracking()
                .ToList();

            foreach (var item in commits)
            {
                // Runs one query per commit against the other context. SingleOrDefault leaves
                // CommitUser null when no user has that id.
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(commits);
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(FinancedPersonBasic model)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // The uniqueness check, lot creation and inserts share one transaction. Commit is
            // reached only after SaveChanges succeeds.
            using (var transaction = context.BeginTransaction())
            {
                // UICs are compared after trimming, so "123 " collides with an existing "123".
                if (context.Set<FinancedPersonBasic>().Any(e => e.Uic.Trim() == model.Uic.Trim()))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
                }

                var commit = lotService.Create(userContext.UserId);

                // The basic part and the basic entity both take the commit's id, so commit, part
                // and data are joined one-to-one through the same key. The part starts in the
                // Corrected state.
                var basicPart = new FinancedPersonBasicPart()
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Corrected
                };

                model.Id = commit.Id;

                context.FinancedPersonBasicParts.Add(basicPart);
                context.FinancedPersonBasics.Add(model);

                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("EraseModification")]
        public IHttpActionResult EraseModification(FinancedPersonCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancedPersonLot));

            // The Actual commit is the source whose parts are copied. Single requires exactly one
            // Actual commit for the lot.
            var sourceCommit = new FinancedPersonCommit().GetAggregateRootIncludes(context)
               .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Actual);

            var newCommit = lotService.EraseModification(commitDto.LotId);

            // Each part group of the source goes through StartModification and is attached to the
            // new commit. The single SaveChanges below then saves the commit with them.
            newCommit.FinancedPersonBasicPart = sourceCommit.FinancedPersonBasicPart.StartModification();
            newCommit.FinancedPersonCorrespondencePart = sourceCommit.FinancedPersonCorrespondencePart.StartModification();
            newCommit.FinancedPersonOtherPart = sourceCommit.FinancedPersonOtherPart.StartModification();
            newCommit.FinancedPersonFinancingParts = sourceCommit.FinancedPersonFinancingParts.StartModification();

            // The reason, reason id and date come from the request body, but the committing user
            // is always the signed-in user.
            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.FinancedPersonCommits.Add(newCommit);

            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpPost]
        [Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(FinancedPersonCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancedPersonLot));

            // Follows the same steps as EraseModification, but the source is the commit in the
            // ModificationErased state, so its parts seed the new commit.
            var sourceCommit = new FinancedPersonCommit().GetAggregateRootIncludes(context)
               .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.ModificationErased);

            var newCommit = lotService.RevertEraseModification(commitDto.LotId);

            newCommit.FinancedPersonBasicPart = sourceCommit.FinancedPersonBasicPart.StartModification();
            newCommit.FinancedPersonCorrespondencePart = sourceCommit.FinancedPersonCorrespondencePart.StartModification();
            newCommit.FinancedPersonOtherPart = sourceCommit.FinancedPersonOtherPart.StartModification();
            newCommit.FinancedPersonFinancingParts = sourceCommit.FinancedPersonFinancingParts.StartModification();

            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.FinancedPersonCommits.Add(newCommit);

            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedPersonLot));

            using (var transaction = context.BeginTransaction())
            {
                // Audit entries for the lot are removed before the lot itself, inside the same
                // transaction.
                actionWorkflowService.DeleteByLotId<FinancedPersonLot>(id);

                lotService.Delete(id);

                context.SaveChanges();

                transaction.Commit();
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedPersonLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = financedPersonLotService.StartModification(id);

                // The group id is set only when supplied; otherwise the commit keeps the value the
                // service gave it.
                if (groupModificationId.HasValue)
                {
                    commit.GroupModificationId = groupModificationId;
                }
                
                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedPersonLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = financedPersonLotService.StartModification(id);

                commit.GroupModificationId = groupModificationId;
                // Unlike StartModification, the new commit is marked ModificationRequestedErase,
                // one of the states FinishModification accepts.
                commit.State = CommitState.ModificationRequestedErase;
                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("FinishModification")]
        public IHttpActionResult FinishModification(FinancedPersonCommit commitDto)
        {
            // Only an internal-user check is made here, not a check against this lot.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Exactly one open commit must exist, in the Modification, InitialDraft or
            // ModificationRequestedErase state. A commit tied to a group modification is rejected
            // before any transaction starts.
            var latestCommit = context.FinancedPersonCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Modification || e.State == CommitState.InitialDraft || e.State == CommitState.ModificationRequestedErase));

            if (latestCommit.GroupModificationId.HasValue)
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var transaction = context.BeginTransaction())
            {
                var commit = lotService.FinishModification(commitDto);

                // The reason fields are copied onto the commit the service returns, and they are
                // saved with it.
                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;

                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedPersonLot));

            using (var transaction = context.BeginTransaction())
            {
                // FinancedPersonLotService makes the state change; the controller only saves and
                // commits the transaction.
                var commit = financedPersonLotService.CancelModification(id);

                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }
    }
}
