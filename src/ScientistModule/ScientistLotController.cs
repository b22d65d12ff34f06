/*
 * Web API endpoints for scientist lots. Every action first checks permissions, then works on the
 * lot's commit history: listing commits, creating a lot, starting, finishing and cancelling a
 * modification, erasing and reverting an erase, and deleting. Most writes run inside a transaction
 * from RisDbContext and hand the work to ScientistLotService or the generic LotService. Afterwards
 * they set the reason, date and user on the returned commit before saving. Commit users live in
 * the separate EmsDbContext and are attached one by one. Commits tied to a group modification
 * carry a GroupModificationId, and FinishModification refuses them.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Application.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.ScientistModule;
using LanriZa.Lots.ScientistModule.Dtos;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [Authorize]
    [RoutePrefix("api/ScientistLot")]
    public class ScientistLotController : ApiController
    {
        private readonly RisDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly LotService<ScientistLot, ScientistCommit> lotService;
        private readonly UserContext userContext;
        private readonly ScientistLotService scientistLotService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly DomainValidator domainValidator;
        private readonly ActionWorkflowService actionWorkflowService;

        public ScientistLotController(RisDbContext context, EmsDbContext emsContext, LotService<ScientistLot, ScientistCommit> lotService, UserContext userContext, ScientistLotService scientistLotService, PermissionVerificator permissionVerificator, DomainValidator domainValidator, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.scientistLotService = scientistLotService;
            this.permissionVerificator = permissionVerificator;
            this.domainValidator = domainValidator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Commits without a Number come first, because OrderByDescending on a bool puts true
        /// first. The rest are sorted by Number from highest down, so numbers null, 3, 1, 2 come
        /// out as null, 3, 2, 1. AsNoTracking keeps the CommitUser assignments below out of change
        /// tracking.
        /// </summary>
        [HttpGet, Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            permissionVerificator.Verify("registerRnd#read", id, typeof(ScientistLot));

            var commits = context.ScientistCommits.Where(e => e.LotId == id)
                .Include(e => e.ScientistBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .AsNoTracking().OrderByDescending(e => e.Number == null).ThenByDescending(e => e.Number).ToList();

            // Runs one query per commit against the EMS context. SingleOrDefault leaves CommitUser
            // null when no user matches and throws when several do.
            foreach (var item in commits)
            {
                item.CommitUser =
                    emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(commits);
        }

        [HttpPost, Route("")]
        public IHttpActionResult Post(ScientistBasic model, int? organizationLotId = null, int? groupModificationId = null, ChildModificationJoinType? scientistJoinType = null)
        {
            // A public user must give an organization lot they are authorized for, plus both a
            // group modification id and a join type. An internal user needs only the edit
            // permission.
            if (userContext.IsPublicUser)
            {
                if (!organizationLotId.HasValue)
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughIndividualPermissions);

                permissionVerificator.VerifyAuthorizedUser(organizationLotId.Value, typeof(OrganizationLot));

                if (!groupModificationId.HasValue || !scientistJoinType.HasValue)
                    domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }
            else
            {
                permissionVerificator.VerifyIfInternalUser("registerRnd#edit");
            }

            // Creation and the commit of the transaction happen together; an exception thrown by
            // Create skips Commit.
            using (var transaction = context.BeginTransaction())
            {
                var commit = scientistLotService.Create(model, organizationLotId, groupModificationId, scientistJoinType);
                
                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("EraseModification")]
        public IHttpActionResult EraseModification(ScientistCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ScientistLot));
            
            // Loaded before LotService.EraseModification runs, so the parts come from the
            // committed version. Single throws unless the lot has exactly one commit in the
            // Commited state.
            var previousCommit =
                new ScientistCommit().GetAggregateRootIncludes(context)
                    .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Commited);
            
            var erasedCommit = lotService.EraseModification(commitDto.LotId);

            // Each part of the committed version, covering all three single parts and all five
            // collections, is passed through StartModification and attached to the erase commit. A
            // part added to ScientistCommit needs a matching line here.
            erasedCommit.ScientistBasicPart = SinglePartService.StartModification(previousCommit.ScientistBasicPart);
            erasedCommit.ScientistCorrespondencePart = SinglePartService.StartModification(previousCommit.ScientistCorrespondencePart);
            erasedCommit.ScientistOtherPart = SinglePartService.StartModification(previousCommit.ScientistOtherPart);
            erasedCommit.LanguageSkillParts = PartService.StartModification(previousCommit.LanguageSkillParts);
            erasedCommit.PublicationParts = PartService.StartModification(previousCommit.PublicationParts);
            erasedCommit.ScientistAcademicRankParts = PartService.StartModification(previousCommit.ScientistAcademicRankParts);
            erasedCommit.ScientistAcademicTitleParts = PartService.StartModification(previousCommit.ScientistAcademicTitleParts);
            erasedCommit.ScientistHonorableTitleParts = PartService.StartModification(previousCommit.ScientistHonorableTitleParts);

            // The reason, modification reason and date come from the posted commit. The user is
            // always the caller, whatever the posted commit says.
            erasedCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            erasedCommit.Reason = commitDto.Reason;
            erasedCommit.CommitDate = commitDto.CommitDate;
            erasedCommit.CommitUserId = userContext.UserId;

            // The erase commit and its attached parts are stored in this single SaveChanges call.
            context.ScientistCommits.Add(erasedCommit);
            context.SaveChanges();
            
            return Ok(erasedCommit);
        }

        [HttpPost, Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(ScientistCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ScientistLot));
            // Follows the same steps as EraseModification: the service builds the commit, then the
            // caller's reason, date and user id are set before it is added and saved.
            var commit = scientistLotService.RevertEraseModification(commitDto.LotId);

            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;
            
            context.ScientistCommits.Add(commit);
            context.SaveChanges();
            
            return Ok(commit);
        }

        [HttpDelete, Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ScientistLot));

            // Action workflows of the lot are deleted before the lot itself, inside one
            // transaction, so the two deletions are committed together.
            using (var transaction = context.BeginTransaction())
            {
                actionWorkflowService.DeleteByLotId<ScientistLot>(id);

                lotService.Delete(id);
                context.SaveChanges();
                
                transaction.Commit();
            }
        }
        
        [HttpPost, Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ScientistLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = scientistLotService.StartModification(id);

                // Only a given id is written, so an existing GroupModificationId on the commit is
                // never cleared here.
                if (groupModificationId.HasValue)
                {
                    commit.GroupModificationId = groupModificationId;
                }

                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ScientistLot));

            using (var transaction = context.BeginTransaction())
            {
                var commit = scientistLotService.StartModification(id);

                // A group erase is refused when the scientist's academic title parts point to more
                // than one organization lot. For example, titles at lots 5, 5 and 8 form two
                // groups, so the erase is refused.
                if (commit.ScientistAcademicTitleParts.GroupBy(p => p.Entity.OrganizationLotId).Count() > 1)
                    domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_ScientistHasAnotherOrganization);

                commit.GroupModificationId = groupModificationId;
                commit.State = CommitState.StartModificationGroupErase;

                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("{id:int}/StartModificationRevertErase")]
        public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ScientistLot));

            using (var transaction = context.BeginTransaction())
            {
                // The service builds the revert commit; it is then marked as a group revert and
                // linked to the group modification before any checks run.
                var modificationCommit = scientistLotService.RevertEraseModification(id, true, userContext.UserId);
                
                modificationCommit.State = CommitState.StartModificationGroupRevertErase;
                modificationCommit.GroupModificationId = groupModificationId;

                // The revert is refused if any commit in the Commited, Modification or
                // EraseModification state has a basic-part Uic equal to the restored one after
                // trimming, so "123 " matches "123". The new commit is not added yet, so it cannot
                // match itself.
                if (context.ScientistCommits
                    .Include(eEndSize => eEndSize.ScientistBasicPart.Entity)
                    .Any(e => (e.State == CommitState.Commited || e.State == CommitState.Modification || e.State == CommitState.EraseModification) && modificationCommit.ScientistBasicPart.Entity.Uic.Trim() == e.ScientistBasicPart.Entity.Uic.Trim()))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
                }
                
                context.ScientistCommits.Add(modificationCommit);

                context.SaveChanges();
                transaction.Commit();

                return Ok(modificationCommit);
            }
        }

        [HttpPost, Route("FinishModification")]
        public IHttpActionResult FinishModification(ScientistCommit commitDto)
        {
            // Only internal users may finish. Single throws unless exactly one commit of the lot
            // is in the Modification, Draft or StartModificationGroupErase state.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            
            var registrationCommit = context.ScientistCommits
                .Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Modification || e.State == CommitState.Draft || e.State == CommitState.StartModificationGroupErase));

            if (registrationCommit.GroupModificationId.HasValue)
                domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            
            using (var transaction = context.BeginTransaction())
            {
                var commit = lotService.FinishModification(commitDto);

                // The reason fields are set on the commit that LotService.FinishModification
                // returns, after it has done its work, and are saved in the same transaction.
                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
                
                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }
        
        [HttpPost, Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ScientistLot));

            using (var transaction = context.BeginTransaction())
            {
                // The service cancels the lot's open modification; SaveChanges and Commit then
                // store the result as one unit.
                var commit = scientistLotService.CancelModification(id);
                
                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }
    }
}
