/*
 * Authenticated Web API endpoints for purpose lots: create a lot with its first commit, list
 * commits, and move a commit through modification, erase, revert, finish and cancel. Each action
 * first checks a registerRnd permission against the purpose lot, or the organization lot in Post;
 * FinishModification checks only for an internal user. Work is done through lotService or
 * purposeService on the shared RisDbContext. Most writes run inside context.BeginTransaction with
 * SaveChanges before Commit, while EraseModification and RevertEraseModification save without one.
 * Commit user details come from the separate EMS context.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.PurposeModule;
using LanriZa.PurposeModule.Models;
using LanriZa.OrganizationModule;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web.Http;
using LanriZa.Integrations.EmsIntegration;

namespace LanriZa.PurposeModule
{
	[Authorize]
	[RoutePrefix("api/PurposeLot")]
	public class PurposeLotController : ApiController
	{
		private readonly RisDbContext context;
		private readonly EmsDbContext emsContext;
		private readonly LotService<PurposeLot, PurposeCommit> lotService;
		private readonly UserContext userContext;
		private readonly PermissionVerificator permissionVerificator;
		private readonly PurposeLotService purposeService;
		private readonly DomainValidator validator;
		private readonly ActionWorkflowService actionWorkflowService;

		public PurposeLotController(RisDbContext context, EmsDbContext emsContext, LotService<PurposeLot, PurposeCommit> lotService, UserContext userContext, PermissionVerificator permissionVerificator, PurposeLotService purposeService, DomainValidator validator, ActionWorkflowService actionWorkflowService)
		{
			this.context = context;
			this.emsContext = emsContext;
			this.lotService = lotService;
			this.userContext = userContext;
			this.permissionVerificator = permissionVerificator;
			this.purposeService = purposeService;
			this.validator = validator;
			this.actionWorkflowService = actionWorkflowService;
		}

		[HttpGet, Route("{id:int}/Commits")]
		public IHttpActionResult GetCommits(int id)
		{
			permissionVerificator.Verify("registerRnd#read", id, typeof(PurposeLot));

			var comm = context.PurposeCommits
				.Where(e => e.LotId == id)
                .Include(e => e.PurposeBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
				.OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number).AsNoTracking().ToList();

            // Runs one EMS query per commit; an unknown user id leaves CommitUser null, and
            // SingleOrDefault throws if two users share the id.
            foreach (var item in comm)
				item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);

			return Ok(comm);
		}

		[HttpPost, Route("")]
		public IHttpActionResult Post(PurposeBasic model, int? groupModificationId = null)
		{
			// The organization is checked before the permission call because that call needs
			// OrganizationLotId.Value.
			if (!model.OrganizationLotId.HasValue)
			{
				validator.ThrowErrorMessage(SystemErrorCode.Organization_CannotCreateLotWithoutOrganization);
			}

			permissionVerificator.Verify("registerRnd#edit", model.OrganizationLotId.Value, typeof(OrganizationLot));

            // Public users may create a lot only as part of a group modification.
            if (userContext.IsPublicUser && !groupModificationId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }

            using (var transaction = context.BeginTransaction())
			{
				// The new commit's Id is reused as the Id of both the basic part and the posted
				// entity, so all three rows share one key.
				var newCommit = lotService.Create(userContext.UserId);

                newCommit.GroupModificationId = groupModificationId;

                var purposeBasicPart = new PurposeBasicPart
				{
					Id = newCommit.Id,
					EntityId = newCommit.Id,
					State = PartState.Modification
				};

				// Single throws unless exactly one purpose lot matches the new commit's LotId;
				// that lot is then parented to the organization lot.
				var parentLot = context.PurposeLots.Single(e => e.Id == newCommit.LotId);
				parentLot.ParentLotId = model.OrganizationLotId;

                model.Id = newCommit.Id;

				// The part, the entity and the lot change are saved by one SaveChanges and
				// committed together.
				context.PurposeBasicParts.Add(purposeBasicPart);
				context.PurposeBasics.Add(model);
				context.SaveChanges();
				transaction.Commit();

				return Ok(newCommit);
			}
		}

		[HttpPost, Route("EraseModification")]
		public IHttpActionResult EraseModification(PurposeCommit commitDto)
		{
			permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(PurposeLot));

			// Loads the lot's committed commit with both parts; Single throws unless exactly one
			// committed commit exists for the lot.
			var commitFromDb = new PurposeCommit().GetAggregateRootIncludes(context)
				.Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Committed);

			var commit = lotService.EraseModification(commitDto.LotId);

			// The new commit receives parts produced by StartModification from the committed
			// commit's parts, so it carries their basic and financing data.
			commit.PurposeBasicPart = commitFromDb.PurposeBasicPart.StartModification<PurposeBasicPart, PurposeBasic>();
			commit.PurposeFinancingInformationPart = commitFromDb.PurposeFinancingInformationPart.StartModification<PurposeFinancingInformationPart, PurposeFinancingInformation>();

			// Reason fields and date come from the request body, but the user is always taken from
			// the caller's context.
			commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
			commit.Reason = commitDto.Reason;
			commit.CommitDate = commitDto.CommitDate;

			commit.CommitUserId = userContext.UserId;

			context.PurposeCommits.Add(commit);
			context.SaveChanges();

			return Ok(commit);
		}

		[HttpPost, Route("RevertEraseModification")]
		public IHttpActionResult RevertEraseModification(PurposeCommit commitDto)
		{
			permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(PurposeLot));

			// Unlike StartModificationRevertErase, this passes false and no user id; the returned
			// commit is then added and saved here.
			var commit = purposeService.RevertEraseModification(commitDto.LotId, false);

			commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
			commit.Reason = commitDto.Reason;
			commit.CommitDate = commitDto.CommitDate;

			commit.CommitUserId = userContext.UserId;

			context.PurposeCommits.Add(commit);
			context.SaveChanges();

			return Ok(commit);
		}

		[HttpDelete, Route("{id:int}")]
		public void Delete(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(PurposeLot));

			using (var transaction = context.BeginTransaction())
			{
				// Workflow entries for the lot are removed before the lot, and both deletions are
				// saved and committed together.
				actionWorkflowService.DeleteByLotId<PurposeLot>(id);
				lotService.Delete(id);
				context.SaveChanges();

				transaction.Commit();
			};
		}

		[HttpPost, Route("{id:int}/StartModification")]
		public IHttpActionResult StartModification(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(PurposeLot));

			using (var transaction = context.BeginTransaction())
			{
				var commit = purposeService.StartModification(id);

				// The controller calls no SaveChanges before Commit, so only what purposeService
				// saved itself is committed.
				transaction.Commit();

				return Ok(commit);
			}
		}

		[HttpPost, Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
		public IHttpActionResult StartModificationErase(int id, int groupModificationId)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(PurposeLot));

			using (var transaction = context.BeginTransaction())
			{
				var commit = purposeService.StartModification(id);

				// The state and group are set after purposeService starts the modification, then
				// saved inside the same transaction.
				commit.GroupModificationId = groupModificationId;
				commit.State = CommitState.Erasing; 

				context.SaveChanges();
				transaction.Commit();

				return Ok(commit);
			}
		}

		[HttpPost, Route("{id:int}/StartModificationRevertErase")]
		public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(PurposeLot));

			using (var transaction = context.BeginTransaction())
			{
				// Passes true and the caller's user id; the commit is marked ErasingRevert, tied
				// to the group and added before saving.
				var commit = purposeService.RevertEraseModification(id, true, userContext.UserId);

				commit.State = CommitState.ErasingRevert;
				commit.GroupModificationId = groupModificationId;

				context.PurposeCommits.Add(commit);
				context.SaveChanges();

				transaction.Commit();

				return Ok(commit);
			}
		}

		[HttpPost, Route("FinishModification")]
		public IHttpActionResult FinishModification(PurposeCommit commitDto)
		{
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			// Finds the lot's open commit in Modification, InitialDraft or Erasing state; Single
			// throws if none or several match.
			var commit = context.PurposeCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Modification || e.State == CommitState.InitialDraft || e.State == CommitState.Erasing));
			// Commits under a group modification cannot be finished here one by one.
			if (commit.GroupModificationId.HasValue)
			{
				validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
			}

			using (var transaction = context.BeginTransaction())
			{
				var committed = lotService.FinishModification(commitDto);

				// Reason fields from the request are copied onto the finished commit and saved in
				// the same transaction.
				committed.Reason = commitDto.Reason;
				committed.CommitModificationReasonId = commitDto.CommitModificationReasonId;

				context.SaveChanges();
				transaction.Commit();

				return Ok(committed);
			}
		}

		[HttpPost, Route("{id:int}/CancelModification")]
		public IHttpActionResult CancelModification(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(PurposeLot));

			using (var transaction = context.BeginTransaction())
			{
				var canceled = purposeService.CancelModification(id);

				transaction.Commit();

				return Ok(canceled);
			}
		}
	}
}
