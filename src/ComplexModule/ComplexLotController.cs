/*
 * Serves HTTP endpoints for the lifecycle of a ComplexLot and its commits: creating a lot, listing
 * its commits, starting, finishing and cancelling a modification, starting and reverting erasure,
 * and deleting the lot. The commit-level work is delegated to LotService and ComplexLotService.
 * The controller adds permission checks and copies request fields such as Reason onto the commit
 * those services return. Create, delete and the start and finish steps are wrapped in a
 * transaction from context.BeginTransaction, whose Commit runs only after SaveChanges succeeds.
 * Commit users are looked up in the separate EmsDbContext.
 */
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.ComplexModule;

namespace LanriZa.ComplexModule
{
    [Authorize]
    [RoutePrefix("api/ComplexLot")]
    public class ComplexLotController : ApiController
    {
        private readonly RisDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly LotService<ComplexLot, ComplexCommit> lotService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ComplexLotService complexService;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly UserContext userContext;
        private readonly DomainValidator domainValidator;

        public ComplexLotController(
            RisDbContext context,
            LotService<ComplexLot, ComplexCommit> lotService,
            UserContext userContext,
            EmsDbContext emsContext,
            PermissionVerificator permissionVerificator,
            ComplexLotService complexService,
            DomainValidator domainValidator,
            ActionWorkflowService actionWorkflowService
        )
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.complexService = complexService;
            this.domainValidator = domainValidator;
            this.actionWorkflowService = actionWorkflowService;
        }


        [HttpGet]
        [Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            // The permission is checked against the lot id before any commit data is read.
            permissionVerificator.Verify("registerRnd#read", id, typeof(ComplexLot));

            // Sorting on Number == null first puts commits without a number at the top (true sorts
            // above false), then numbered ones descend, for example numbers null, 3, 1, 2 come out
            // as null, 3, 2, 1.
            var commits = context.ComplexCommits.Where(e => e.LotId == id).Include(e => e.ComplexBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number)
                .AsNoTracking().ToList();

            // Users live in EmsDbContext, so they cannot be included in the query above; each
            // commit costs one extra lookup, and the untracked commits are not saved back.
            foreach (var item in commits)
            {
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(commits);
        }


        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(ComplexBasic model)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            using (var dbContextTransaction = context.BeginTransaction())
            {
                // The service creates the lot and its first commit; the returned commit's Id is
                // reused as the key for the basic part and the basic entity.
                var commitDto = lotService.Create(userContext.UserId);

                // The part shares the commit's Id, points EntityId at the same value, and starts
                // in Draft.
                var model1 = new ComplexBasicPart
                {
                    Id = commitDto.Id, EntityId = commitDto.Id, State = PartState.Draft
                };

                // Giving the posted ComplexBasic the commit's Id makes it the entity that
                // model1.EntityId refers to.
                model.Id = commitDto.Id;
                context.ComplexBasicParts.Add(model1);
                context.ComplexBasics.Add(model);

                context.SaveChanges();

                dbContextTransaction.Commit();

                return Ok(commitDto);
            }
        }

        [HttpPost]
        [Route("EraseModification")]
        public IHttpActionResult EraseModification(ComplexCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ComplexLot));

            // Exactly one commit of the lot must be UnderModification; Single throws on none or
            // several. GetAggregateRootIncludes supplies the query with its parts loaded so they
            // can be copied.
            var lastCommit = new ComplexCommit().GetAggregateRootIncludes(context).Single(e =>
                e.LotId == commitDto.LotId && e.State == CommitState.UnderModification);

            // The returned commit is added to the context below; its parts are filled from the
            // last commit.
            var newCommit = lotService.EraseModification(commitDto.LotId);

            // Each part of the last commit is carried into the new commit through
            // StartModification: the basic and correspondence parts singly, the organization parts
            // as a collection.
            newCommit.ComplexBasicPart =
                SinglePartService.StartModification<ComplexBasicPart, ComplexBasic>(lastCommit.ComplexBasicPart);
            newCommit.ComplexCorrespondencePart = SinglePartService
                .StartModification<ComplexCorrespondencePart, ComplexCorrespondence>(
                    lastCommit.ComplexCorrespondencePart);

            newCommit.ComplexOrganizationParts =
                PartService.StartModification<ComplexOrganizationPart, ComplexOrganization>(
                    lastCommit.ComplexOrganizationParts);

            // Reason fields come from the request, while CommitUserId is taken from the signed-in
            // user, not from the posted commit.
            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.ComplexCommits.Add(newCommit);
            // Unlike the create and start endpoints, this save runs without an explicit
            // transaction.
            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpPost]
        [Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(ComplexCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ComplexLot));

            // Mirrors EraseModification, but the lot's single open commit must be UnderErase.
            var lastCommit = new ComplexCommit().GetAggregateRootIncludes(context).Single(e =>
                e.LotId == commitDto.LotId && e.State == CommitState.UnderErase);

            var newCommit = lotService.RevertEraseModification(commitDto.LotId);

            newCommit.ComplexBasicPart =
                SinglePartService.StartModification<ComplexBasicPart, ComplexBasic>(lastCommit.ComplexBasicPart);
            newCommit.ComplexCorrespondencePart = SinglePartService
                .StartModification<ComplexCorrespondencePart, ComplexCorrespondence>(
                    lastCommit.ComplexCorrespondencePart);

            newCommit.ComplexOrganizationParts =
                PartService.StartModification<ComplexOrganizationPart, ComplexOrganization>(
                    lastCommit.ComplexOrganizationParts);

            newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            newCommit.Reason = commitDto.Reason;
            newCommit.CommitDate = commitDto.CommitDate;
            newCommit.CommitUserId = userContext.UserId;

            context.ComplexCommits.Add(newCommit);
            context.SaveChanges();

            return Ok(newCommit);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ComplexLot));

            using (var transaction = context.BeginTransaction())
            {
                // The lot's workflow entries are removed before the lot itself, inside the same
                // transaction as the final save.
                actionWorkflowService.DeleteByLotId<ComplexLot>(id);

                lotService.Delete(id);

                context.SaveChanges();

                transaction.Commit();
            }
        }


        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ComplexLot));

            using (var dbContextTransaction = context.BeginTransaction())
            {
                var commitDto = complexService.StartModification(id);
                // A group modification id is attached only when the caller supplies one; otherwise
                // the commit is left as the service returned it.
                if (groupModificationId != null)
                {
                    commitDto.GroupModificationId = groupModificationId;
                }

                context.SaveChanges();

                dbContextTransaction.Commit();

                return Ok(commitDto);
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ComplexLot));


            using (var dbContextTransaction = context.BeginTransaction())
            {
                var commitDto = complexService.StartModification(id);
                commitDto.GroupModificationId = groupModificationId;
                // The state is overridden to UnderPreparationBeforeFinish, one of the states
                // FinishModification and the filtered commit search accept.
                commitDto.State = CommitState.UnderPreparationBeforeFinish;
                context.SaveChanges();

                dbContextTransaction.Commit();

                return Ok(commitDto);
            }
        }

        [HttpPost]
        [Route("FinishModification")]
        public IHttpActionResult FinishModification(ComplexCommit commitDto)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");


            // Finds the lot's open commit in one of three states; Single throws if there is none
            // or more than one, so commits UnderModification or UnderErase cannot be finished
            // here.
            var dbCommit = context.ComplexCommits.Single(e =>
                e.LotId == commitDto.LotId && (e.State == CommitState.UnderDesign ||
                                               e.State == CommitState.UnderConstruction ||
                                               e.State == CommitState.UnderPreparationBeforeFinish));

            // A commit tied to a group modification is rejected with
            // Lot_CommitIsUnderGroupModification before any transaction is opened.
            if (dbCommit.GroupModificationId != null)
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var dbContextTransaction = context.BeginTransaction())
            {
                // The current user is stamped on the request commit before it is handed to
                // FinishModification.
                commitDto.CommitUserId = userContext.UserId;
                var newCommit = lotService.FinishModification(commitDto);
                newCommit.Reason = commitDto.Reason;
                newCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;

                context.SaveChanges();

                dbContextTransaction.Commit();

                return Ok(newCommit);
            }
        }

        [HttpPost]
        [Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ComplexLot));

            // No transaction or SaveChanges is opened here; saving is left to ComplexLotService.
            var commitDto = complexService.CancelModification(id);
            return Ok(commitDto);
        }
    }
}
