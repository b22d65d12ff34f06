/*
 * Web API controller for a financing-organization lot and its history of commits. It lists
 * commits, creates a lot, starts, finishes and cancels modifications, erases and reverts erasure,
 * and deletes the lot. Each action first checks a "registerRnd" right through
 * PermissionVerificator. It then hands commit state changes to the generic LotService or to
 * FinancingOrganizationLotService and saves through the shared RisDbContext. Most write actions
 * open a transaction on that context and commit it only after SaveChanges succeeds;
 * EraseModification and RevertEraseModification save without one, and user records come from the
 * separate EmsDbContext.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Web.Http;
using System.Data.Entity;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using FilesStorage.Model;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.FinancingOrganizationModule;
using LanriZa.Nomenclatures;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.FinancingOrganizationModule
{
    /// <summary>
    /// Every action needs an authenticated caller; the per-action permission checks add rights on
    /// top of that.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/FinancingOrganizationLot")]
    public class FinancingOrganizationLotController : ApiController
    {
        private readonly RisDbContext context;
        /// <summary>
        /// Generic lot service closed over this module's lot and commit types; it creates, erases,
        /// reverts, finishes and deletes commits.
        /// </summary>
        private readonly LotService<FinancingOrganizationLot, FinancingOrganizationCommit> lotService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly Infrastructure.OAuth.UserContext userContext;
        /// <summary>
        /// Separate user database, used here only to fill CommitUser on the commits that GetCommits
        /// returns.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly FinancingOrganizationLotService financingOrganizationLotService;
        private readonly DomainValidator domainValidator;

        public FinancingOrganizationLotController(RisDbContext context,
            LotService<FinancingOrganizationLot, FinancingOrganizationCommit> lotService, Infrastructure.OAuth.UserContext userContext,
            EmsDbContext emsContext, PermissionVerificator permissionVerificator, FinancingOrganizationLotService financingOrganizationLotService, DomainValidator domainValidator,
            ActionWorkflowService actionWorkflowService)
        {
            this.domainValidator = domainValidator;
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
            this.financingOrganizationLotService = financingOrganizationLotService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Returns every commit of one lot, newest first, with its basic part entity and
        /// modification reason loaded.
        /// </summary>
        [Route("{id:int}/Commits")]
        [HttpGet]
        public IHttpActionResult GetCommits(int id)
        {
            // Read right is checked against this specific lot id, not just the user.
            permissionVerificator.Verify("registerRnd#read", id, typeof(FinancingOrganizationLot));
            // Entities are only serialized, so tracking is skipped. Sorting on "Number == null"
            // descending puts unnumbered commits first, then numbered ones by descending Number:
            // numbers null, 1, 3 come out as null, 3, 1.
            var list = context.FinancingOrganizationCommits.AsNoTracking()
                .Where(e => e.LotId == id)
                .Include(e => e.FinancingOrganizationBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null).ThenByDescending(e => e.Number)
                .ToList();
            // One user query per commit; SingleOrDefault leaves CommitUser null when no user
            // matches and throws if two match.
            foreach (var item in list)
            {
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }
            return Ok(list);
        }



        /// <summary>
        /// Creates a new lot whose first commit holds the posted basic data.
        /// </summary>
        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(FinancingOrganizationBasic model)
        {
            // No lot id exists yet, so only the user-level edit right can be checked.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            using (var rdbtrn = this.context.BeginTransaction())
            {
                // The new commit's Id becomes the key of both the basic part and the posted basic
                // record, tying all three rows to the commit.
                var commit = lotService.Create(userContext.UserId);
                var part = new FinancingOrganizationBasicPart()
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.New
                };
                model.Id = commit.Id;

                context.FinancingOrganizationBasicParts.Add(part);
                context.FinancingOrganizationBasics.Add(model);
                context.SaveChanges();
                // If SaveChanges throws, the transaction is disposed without Commit and nothing
                // persists.
                rdbtrn.Commit();

                return Ok(commit);
            }
        }



        /// <summary>
        /// Creates an erase commit whose parts are fresh modification copies of the lot's current
        /// actual commit.
        /// </summary>
        [Route("EraseModification")]
        [HttpPost]
        public IHttpActionResult EraseModification(FinancingOrganizationCommit commitDto)
        {
            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancingOrganizationLot));

            // Single requires exactly one Actual commit for the lot and throws if there is none or
            // more than one.
            var lastCommit = new FinancingOrganizationCommit()
                .GetAggregateRootIncludes(this.context)
                .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Actual);

            var commit = this.lotService.EraseModification(commitDto.LotId);
            // Each single part and each part collection is started as a modification of the actual
            // commit's data, so the erase commit carries the current content.
            commit.FinancingOrganizationBasicPart = SinglePartService.StartModification(lastCommit.FinancingOrganizationBasicPart);
            commit.FinancingOrganizationCorrespondencePart = SinglePartService.StartModification(lastCommit.FinancingOrganizationCorrespondencePart);
            commit.FinancingOrganizationOtherPart = SinglePartService.StartModification(lastCommit.FinancingOrganizationOtherPart);
            commit.FinancingOrganizationManagerParts = lastCommit.FinancingOrganizationManagerParts.StartModification();
            commit.FinancingOrganizationOtherContestantParts = lastCommit.FinancingOrganizationOtherContestantParts.StartModification();
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            // The author comes from the authenticated context, not from the posted commit.
            commit.CommitUserId = this.userContext.UserId;

            this.context.FinancingOrganizationCommits.Add(commit);
            this.context.SaveChanges();
            return this.Ok(commit);
        }



        /// <summary>
        /// Mirrors EraseModification, but copies parts from the commit in RevertActive state
        /// instead of Actual.
        /// </summary>
        [Route("RevertEraseModification")]
        [HttpPost]
        public IHttpActionResult RevertEraseModification(FinancingOrganizationCommit commitDto)
        {
            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancingOrganizationLot));

            var lastCommit = new FinancingOrganizationCommit()
                .GetAggregateRootIncludes(this.context)
                .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.RevertActive);

            var commit = this.lotService.RevertEraseModification(commitDto.LotId);
            commit.FinancingOrganizationBasicPart = SinglePartService.StartModification(lastCommit.FinancingOrganizationBasicPart);
            commit.FinancingOrganizationCorrespondencePart = SinglePartService.StartModification(lastCommit.FinancingOrganizationCorrespondencePart);
            commit.FinancingOrganizationOtherPart = SinglePartService.StartModification(lastCommit.FinancingOrganizationOtherPart);
            commit.FinancingOrganizationManagerParts = lastCommit.FinancingOrganizationManagerParts.StartModification();
            commit.FinancingOrganizationOtherContestantParts = lastCommit.FinancingOrganizationOtherContestantParts.StartModification();
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = this.userContext.UserId;

            this.context.FinancingOrganizationCommits.Add(commit);
            this.context.SaveChanges();
            return this.Ok(commit);
        }


        /// <summary>
        /// Removes the lot's action workflows and the lot itself, saved by one SaveChanges inside
        /// one transaction.
        /// </summary>
        [Route("{id:int}")]
        [HttpDelete]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancingOrganizationLot));
            using (var rdbtrn = this.context.BeginTransaction())
            {
                actionWorkflowService.DeleteByLotId<FinancingOrganizationLot>(id);
                lotService.Delete(id);

                context.SaveChanges();
                rdbtrn.Commit();
            }
        }
        
        /// <summary>
        /// Opens a modification commit on the lot, optionally as part of a group modification.
        /// </summary>
        [Route("{id:int}/StartModification")]
        [HttpPost]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancingOrganizationLot));

            using (var rdbtrn = this.context.BeginTransaction())
            {
                var commit = this.financingOrganizationLotService.StartModification(id);
                // Without a group id the commit keeps whatever GroupModificationId the service
                // gave it.
                if (groupModificationId.HasValue)
                {
                    commit.GroupModificationId = groupModificationId;
                }

                this.context.SaveChanges();
                rdbtrn.Commit();

                return this.Ok(commit);
            }
        }



        /// <summary>
        /// Like StartModification, but the group id is required by the route and the new commit is
        /// marked DeleteModification.
        /// </summary>
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        [HttpPost]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancingOrganizationLot));

            using (var rdbtrn = this.context.BeginTransaction())
            {
                var commit = this.financingOrganizationLotService.StartModification(id);
                commit.GroupModificationId = groupModificationId;
                commit.State = CommitState.DeleteModification;

                this.context.SaveChanges();
                rdbtrn.Commit();

                return this.Ok(commit);
            }
        }

        /// <summary>
        /// Closes the lot's single open commit with the posted reason and date.
        /// </summary>
        [Route("FinishModification")]
        [HttpPost]
        public IHttpActionResult FinishModification(FinancingOrganizationCommit commitDto)
        {
            // Only the user-level edit right is checked here, not a right on this particular lot.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            // Exactly one commit in Draft, Modification or DeleteModification state must exist,
            // otherwise Single throws. This lookup runs before the transaction opens.
            var group = this.context.FinancingOrganizationCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Draft || e.State == CommitState.Modification || e.State == CommitState.DeleteModification)).GroupModificationId;
            // A commit that belongs to a group modification cannot be finished on its own; the
            // validator raises the group-modification error instead.
            if (group.HasValue)
            {
                domainValidator.ThrowErrorMessage( SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var rdbtrn = this.context.BeginTransaction())
            {
                // The posted commit's user is replaced by the caller before the service uses it.
                commitDto.CommitUserId = userContext.UserId;

                var commit = lotService.FinishModification(commitDto);
                // Reason fields are copied onto the commit the service returns, so they persist
                // with the same SaveChanges.
                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;

                context.SaveChanges();
                rdbtrn.Commit();

                return Ok(commit);
            }
        }



        /// <summary>
        /// Discards the lot's open modification through the module service and returns the
        /// resulting commit.
        /// </summary>
        [Route("{id:int}/CancelModification")]
        [HttpPost]
        public IHttpActionResult CancelModification(int id, int? groupModificationId = null)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancingOrganizationLot));

            using (var rdbtrn = this.context.BeginTransaction())
            {
                var commit = this.financingOrganizationLotService.CancelModification(id);

                this.context.SaveChanges();
                rdbtrn.Commit();

                return this.Ok(commit);
            }
        }
    }
}
