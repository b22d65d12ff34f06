/*
 * Web API endpoints under api/ResultLot that create, change, version and delete result lots. Every
 * action checks a registerRnd permission on the lot or its organization. Most commit handling is
 * handed to LotService or ResultLotService, and results are saved through the shared RisDbContext,
 * mostly inside an explicit transaction. A lot's history is a series of ResultCommit rows. A
 * modification opens a new commit built from the committed parts. Group modifications tag commits
 * with a GroupModificationId and special states.
 */
using Npgsql;
using Dapper;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Linq;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.ResultModule;
using LanriZa.ResultModule.Dtos;
using LanriZa.ResultModule.Models;
using AbInfrastructure.Register;
using LanriZa.Nomenclatures;
using LanriZa.ResultModule.Enums;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.Lots.ResultModule.Models;
using LanriZa.Nomenclatures.Models;
using RazorEngine;


namespace LanriZa.ResultModule
{
    [RoutePrefix("api/ResultLot")]
    [Authorize]
    public class ResultLotController : ApiController
    {
        private readonly RisDbContext context;
        /// <summary>
        /// In this controller the EMS context is used only to look up the users who made commits.
        /// </summary>
        private readonly EmsDbContext emsContext;

        private readonly AbInfrastructure.Register.LotService<ResultLot, ResultCommit> lotService;
        private readonly UserContext userContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ResultLotService resultService;
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public ResultLotController(
            RisDbContext context,
            EmsDbContext emsContext,
            AbInfrastructure.Register.LotService<ResultLot, ResultCommit> lotService,
            UserContext userContext,
            PermissionVerificator permissionVerificator,
            ResultLotService resultService,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService
        )
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.resultService = resultService;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        [HttpGet]
        [Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            // Read permission is checked against the result lot itself.
            this.permissionVerificator.Verify("registerRnd#read", id, typeof(ResultLot));

            // Ordering by Number == null descending puts commits without a number first, and
            // ThenByDescending sorts the rest newest first; numbers null, 1, 3, 2 come out as
            // null, 3, 2, 1.
            var commits = this.context.ResultCommits
                .Where(e => e.LotId == id)
                .Include(e => e.ResultBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null) // сортировка: сначала будут непроведенные коммиты
                .ThenByDescending(e => e.Number)
                .AsNoTracking()
                .ToList();

            foreach (var item in commits)
            {
                // This runs one user lookup per commit; SingleOrDefault leaves CommitUser null
                // when no user has that id.
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(commits);
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(ResultBasic model, int? groupModificationId = null)
        {
            // This check comes first because the permission check below reads
            // OrganizationLotId.Value.
            if (model.OrganizationLotId == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Organization_CannotCreateLotWithoutOrganization);
            }

            this.permissionVerificator.Verify("registerRnd#edit", model.OrganizationLotId.Value, typeof(OrganizationLot));

            // A public user may create a result only as part of a group modification.
            if (this.userContext.IsPublicUser && !groupModificationId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }

            using (var transaction = this.context.BeginTransaction())
            {
                // Create makes the lot and its first commit; the commit's Id then becomes the Id
                // of both the basic part and the ResultBasic row, tying them together one-to-one.
                var commit = this.lotService.Create(userContext.UserId);

                commit.GroupModificationId = groupModificationId;

                var resultBasicPart = new ResultBasicPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Initial
                };
                // Links the new result lot to its organization; Single throws if the lot just
                // created cannot be found.
                context.ResultLots.Single(e => e.Id == commit.LotId).ParentLotId = model.OrganizationLotId;

                // Giving the posted model the commit's Id makes it the entity of the basic part
                // added below.
                model.Id = commit.Id;
                
                this.context.ResultBasicParts.Add(resultBasicPart);
                this.context.ResultBasics.Add(model);
                // One SaveChanges writes the parent link, the part and the entity, and the
                // transaction then commits them together with the lot created above.
                this.context.SaveChanges();
                transaction.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("EraseModification")]
        public IHttpActionResult EraseModification(ResultCommit commitDto)
        {
            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ResultLot));

            // Loads the lot's committed commit with all its parts; Single throws if there is none
            // or more than one.
            var lastCommit = new ResultCommit()
                .GetAggregateRootIncludes(this.context)
                .Where(e => e.LotId == commitDto.LotId && e.State == CommitState.Committed)
                .Single();

            var newCommit = lotService.EraseModification(commitDto.LotId);

            // Each part of the new commit starts as a modification of the last committed part, so
            // the erase commit carries the current data.
            newCommit.ResultBasicPart = SinglePartService.StartModification(lastCommit.ResultBasicPart);
            newCommit.ResultAuthorPart = SinglePartService.StartModification(lastCommit.ResultAuthorPart);
            newCommit.ResultDataPart = SinglePartService.StartModification(lastCommit.ResultDataPart);

            // Reason fields and the date come from the request, but the commit user is always the
            // caller.
            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.ResultCommits.Add(newCommit);

            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpPost]
        [Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(ResultCommit commitDto)
        {
            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ResultLot));

            // ResultLotService builds the revert commit; this method fills in the reason data,
            // adds the commit and saves it.
            var newCommit = resultService.RevertEraseModification(commitDto.LotId);

            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.ResultCommits.Add(newCommit);

            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ResultLot));
            using (var transaction = this.context.BeginTransaction())
            {
                // Workflow records of the lot are deleted before the lot, inside one transaction,
                // so a failure leaves both in place.
                actionWorkflowService.DeleteByLotId< ResultLot>(id);
                this.lotService.Delete(id);
                this.context.SaveChanges();
                transaction.Commit();
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(ResultLot));

            using (var transaction = this.context.BeginTransaction())
            {
                // ResultLotService creates the new working commit; this method wraps the call in a
                // transaction and commits it.
                var commit = this.resultService.StartModification(id);
                transaction.Commit();
                return Ok(commit);
            }
        }
        [HttpPost]
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(ResultLot));

            using (var transaction = this.context.BeginTransaction())
            {
                // The start is the same as in StartModification; the new commit is then marked as
                // an erase inside the given group modification and saved.
                var commit = this.resultService.StartModification(id);

                commit.GroupModificationId = groupModificationId;
                commit.State = CommitState.GroupModificationErase;

                this.context.SaveChanges();

                transaction.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModificationRevertErase")]
        public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(ResultLot));

            using (var transaction = this.context.BeginTransaction())
            {
                // The revert commit is built with the flag set and the caller's id, then given the
                // group state and added explicitly.
                var commit = this.resultService.RevertEraseModification(id, true, this.userContext.UserId);

                commit.State = CommitState.GroupModificationRevertErase;

                commit.GroupModificationId = groupModificationId;

                context.ResultCommits.Add(commit);

                this.context.SaveChanges();

                transaction.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("FinishModification")]
        public IHttpActionResult FinishModification(ResultCommit commitDto)
        {
            // Finishing needs both an internal user and edit permission on the lot.
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ResultLot));

            // Finds the lot's one commit in state Revised, Verified or GroupModificationErase; if
            // it belongs to a group modification, it cannot be finished here. Single throws if
            // there are none or several.
            if (context.ResultCommits
                .Where(e => e.LotId == commitDto.LotId && (CommitState.Revised == e.State  || CommitState.Verified == e.State ||
                                                           CommitState.GroupModificationErase == e.State
                            )).Single()
                .GroupModificationId != null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var transaction = this.context.BeginTransaction())
            {
                // The caller is set as the commit user before FinishModification; the reason
                // fields are copied onto the returned commit afterwards and saved.
                commitDto.CommitUserId = userContext.UserId;
                var commit = this.lotService.FinishModification(commitDto);

                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
                this.context.SaveChanges();
                transaction.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(ResultLot));

            using (var transaction = this.context.BeginTransaction())
            {
                // ResultLotService cancels the lot's open modification, and the transaction is
                // committed after it.
                var commit = this.resultService.CancelModification(id);

                transaction.Commit();

                return Ok(commit);
            }
        }
    }
}
