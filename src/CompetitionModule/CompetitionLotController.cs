/*
 * Handles whole competition lots: it creates a lot under a financing organization lot, lists a
 * lot's commits, deletes a lot and moves its commits through modification, erase and revert-erase
 * states. Each endpoint checks a registerRnd permission first. Most state changes go to the
 * generic lot service or the competition lot service, and reason, date and the current user are
 * then copied onto the resulting commit. Most writes run inside a context transaction that is
 * committed only after the last step, so an exception leaves it uncommitted.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.CompetitionModule;
using LanriZa.Nomenclatures;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.CompetitionModule
{
    [Authorize, RoutePrefix("api/CompetitionLot")]
    public class CompetitionLotController : ApiController
    {
        private readonly RisDbContext context;
        /// <summary>
        /// A separate context holding user records, used only to attach the committing user to
        /// listed commits.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly LotService<CompetitionLot, CompetitionCommit> lotService;
        private readonly UserContext userContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly CompetitionLotService competitionService;
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public CompetitionLotController(
            RisDbContext context,
            EmsDbContext emsContext,
            LotService<CompetitionLot, CompetitionCommit> lotService,
            UserContext userContext,
            PermissionVerificator permissionVerificator,
            CompetitionLotService competitionService,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.competitionService = competitionService;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary> Търсене по идентификатор </summary>
        [HttpGet, Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            permissionVerificator.Verify("registerRnd#read", id, typeof(CompetitionLot));

            // Lists the lot's commits together with the basic part entity and the modification
            // reason. Unnumbered commits come first, then the rest by number descending, so
            // numbers [1, null, 3] come out as null, 3, 1.
            var query = context.CompetitionCommits
                .Where(e => e.LotId == id)
                .Include(e => e.CompetitionBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number);

            // AsNoTracking leaves the results detached, so the CommitUser assignments below are
            // not tracked by the register context.
            var result = query.AsNoTracking().ToList();

            // Users are read from the EMS context with one query per commit. A commit whose user
            // id has no match gets a null CommitUser.
            foreach (var item in result)
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);

            return Ok(result);
        }

        [HttpPost, Route("")]
        public IHttpActionResult Post(CompetitionBasic model, int? groupModificationId = null)
        {
            // A competition lot must sit under a financing organization lot. Permission is checked
            // on that parent lot because the new lot does not exist yet.
            if (!model.FinancingOrganizationLotId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Organization_CannotCreateLotWithoutOrganization);
            }

            permissionVerificator.Verify("registerRnd#edit", model.FinancingOrganizationLotId.Value, typeof(FinancingOrganizationLot));

            // Public users may create lots only as part of a group modification.
            if (userContext.IsPublicUser && !groupModificationId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }

            using (var transaction = context.BeginTransaction())
            {
                // The new commit's LotId must name exactly one existing lot row, because Single
                // below requires it.
                var commit = lotService.Create(userContext.UserId, null);
                commit.GroupModificationId = groupModificationId;

                // Part, basic entity and commit all take the commit's Id. The part starts in
                // Modification, and only the basic part is created here.
                var casePart = new CompetitionBasicPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Modification
                };

                var competitionLot = context.CompetitionLot.Single(e => e.Id == commit.LotId);
                // Links the new lot to its financing organization lot.
                competitionLot.ParentLotId = model.FinancingOrganizationLotId;

                model.Id = commit.Id;

                context.CompetitionBasicParts.Add(casePart);
                context.CompetitionBasics.Add(model);
                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("EraseModification")]
        public IHttpActionResult EraseModification(CompetitionCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(CompetitionLot));

            // Exactly one Actual commit must exist for the lot, and its parts are the source for
            // the erase-modification commit.
            var lastInitialCommit = new CompetitionCommit().GetAggregateRootIncludes(context)
                .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Actual);

            var commit = lotService.EraseModification(commitDto.LotId);

            // Each part, including the collection of person parts, is copied into the new commit
            // through StartModification.
            commit.CompetitionBasicPart = SinglePartService.StartModification(lastInitialCommit.CompetitionBasicPart);
            commit.CompetitionApplicationPart = SinglePartService.StartModification(lastInitialCommit.CompetitionApplicationPart);
            commit.CompetitionStatusPart = SinglePartService.StartModification(lastInitialCommit.CompetitionStatusPart);
            commit.CompetitionAssistancePart = SinglePartService.StartModification(lastInitialCommit.CompetitionAssistancePart);
            commit.CompetitionPersonParts = PartService.StartModification(lastInitialCommit.CompetitionPersonParts);

            // Reason, modification reason and date come from the DTO, but the committing user is
            // always the caller.
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;

            context.CompetitionCommits.Add(commit);
            context.SaveChanges();

            return Ok(commit);
        }

        [HttpPost, Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(CompetitionCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(CompetitionLot));

            // The competition service builds the revert commit here with false.
            // StartModificationRevertErase passes true and the user id instead.
            var commit = competitionService.RevertEraseModification(commitDto.LotId, false);

            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;

            context.CompetitionCommits.Add(commit);
            context.SaveChanges();

            return Ok(commit);
        }

        /// <summary>
        /// Workflow entries for the lot are removed before the lot itself, in one transaction. The
        /// void result is sent as 204 No Content.
        /// </summary>
        [HttpDelete, Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(CompetitionLot));

            using (var transaction = context.BeginTransaction())
            {
                actionWorkflowService.DeleteByLotId<CompetitionLot>(id);
                lotService.Delete(id);
                context.SaveChanges();
                transaction.Commit();
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(CompetitionLot));

            // The service does all the work, and the transaction is committed only if the service
            // returns without throwing.
            using (var transaction = context.BeginTransaction())
            {
                var commit = competitionService.StartModification(id);
                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(CompetitionLot));

            using (var transaction = context.BeginTransaction())
            {
                // Starts a normal modification, then marks it as an erase modification tied to the
                // group modification and saves that change.
                var commit = competitionService.StartModification(id);

                commit.GroupModificationId = groupModificationId;
                commit.State = CommitState.EraseModification;

                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModificationRevertErase")]
        public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(CompetitionLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = competitionService.RevertEraseModification(id, true, userContext.UserId);

                commit.State = CommitState.RevertEraseModification;
                commit.GroupModificationId = groupModificationId;

                context.CompetitionCommits.Add(commit);
                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("FinishModification")]
        public IHttpActionResult FinishModification(CompetitionCommit commitDto)
        {
            // Only internal users may finish a modification. The lot is taken from the DTO's
            // LotId.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Exactly one open commit (Draft, Modification or EraseModification) must exist. An
            // open commit tied to a group modification cannot be finished through this endpoint.
            var lastCommit = context.CompetitionCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Draft || e.State == CommitState.Modification || e.State == CommitState.EraseModification));

            if (lastCommit.GroupModificationId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var transaction = context.BeginTransaction())
            {
                // Reason and modification reason from the DTO are written after the lot service
                // finishes the commit, then saved with it.
                var commit = lotService.FinishModification(commitDto);

                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;

                context.SaveChanges();

                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id)
        {
            // Cancelling the lot's open modification is delegated to the competition service
            // inside a transaction.
            permissionVerificator.Verify("registerRnd#edit", id, typeof(CompetitionLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = competitionService.CancelModification(id);
                transaction.Commit();

                return Ok(commit);
            }
        }
    }
}
