/*
 * Exposes HTTP endpoints that drive the life cycle of project lots, where each lot is a series of
 * commits in states such as Draft, Authorized, Receipt, NeedFinishing, DraftForErase and
 * DraftForRevertErase. Most actions first verify the read or edit permission for the specific lot.
 * They then delegate state changes to the lot services and persist through the shared database
 * context, wrapping multi-step changes in a transaction. Erase and revert-erase actions build a
 * new commit, stamp it with the request's reason and date and the current user, and save it.
 * Commit history joins project data with users loaded from a second context.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.ProjectModule;
using LanriZa.Nomenclatures;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule
{
	/// <summary>
	/// Authorize requires an authenticated caller for every action; the per-lot checks happen
	/// inside the individual actions.
	/// </summary>
	[Authorize]
	[RoutePrefix("api/ProjectLot")]
	public class ProjectLotController : ApiController
	{
		private readonly RisDbContext context;
		/// <summary>
		/// Separate context used here only to look up commit users by id.
		/// </summary>
		private readonly EmsDbContext emsContext;
		private readonly LotService<ProjectLot, ProjectCommit> lotService;
		private readonly UserContext userContext;
		private readonly PermissionVerificator permissionVerificator;
		private readonly ProjectLotService projectService;
		private readonly DomainValidator validator;
		private readonly ActionWorkflowService actionWorkflowService;

		public ProjectLotController(
			RisDbContext context,
			EmsDbContext emsContext,
			LotService<ProjectLot, ProjectCommit> lotService,
			UserContext userContext,
			PermissionVerificator permissionVerificator,
			ProjectLotService projectService,
			DomainValidator validator,
			ActionWorkflowService actionWorkflowService)
		{
			this.context = context;
			this.emsContext = emsContext;
			this.lotService = lotService;
			this.userContext = userContext;
			this.permissionVerificator = permissionVerificator;
			this.projectService = projectService;
			this.validator = validator;
			this.actionWorkflowService = actionWorkflowService;
		}

		[HttpGet]
		[Route("{id:int}/Commits")]
		public IHttpActionResult GetCommits(int id)
		{
			permissionVerificator.Verify("registerRnd#read", id, typeof(ProjectLot));

			// Commits without a number sort first, because true orders after false and the order
			// is descending. The rest follow from the highest number down, so numbers null, 1, 3
			// come out as null, 3, 1.
			var commits = context.ProjectCommits
				.AsNoTracking()
				.Where(e => e.LotId == id)
				.Include(e => e.ProjectBasicPart.Entity)
				.Include(e => e.CommitModificationReason)
				.OrderByDescending(e => e.Number == null)
				.ThenByDescending(e => e.Number)
				.ToList();

			// Users live in the other context, so each commit's user is fetched with its own
			// query. SingleOrDefault leaves CommitUser null when no user matches and throws if the
			// id matches several users.
			foreach (var item in commits)
			{
				item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
			}

			return Ok(commits);
		}

		[HttpPost]
		[Route("")]
		public IHttpActionResult Post(ProjectBasic model, int? groupModificationId = null)
		{
			// No permission is checked in this action beyond the class-level Authorize; the model
			// and the optional group modification id go to the project service unchanged.
			var result = projectService.Post(model, groupModificationId);
			return Ok(result);
		}

		[HttpPost]
		[Route("EraseModification")]
		public IHttpActionResult EraseModification(ProjectCommit commitDto)
		{
			permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ProjectLot));

			// Loads the lot's authorized commit with its aggregate parts; Single throws if the lot
			// has none or several authorized commits.
			var originalLot = new ProjectCommit().GetAggregateRootIncludes(context)
				.Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Authorized);

			// The lot service supplies the new commit. Each part, single parts and part
			// collections alike, is then filled by starting a modification of the matching part of
			// the authorized commit.
			var modificationLot = lotService.EraseModification(commitDto.LotId);

			modificationLot.ProjectBasicPart =
				SinglePartService.StartModification(originalLot.ProjectBasicPart);

			modificationLot.ProjectFinancingInformationPart =
				SinglePartService.StartModification(originalLot.ProjectFinancingInformationPart);

			modificationLot.ProjectTeamScientistParts =
				PartService.StartModification(originalLot.ProjectTeamScientistParts);

			modificationLot.ProjectPartnerOrganizationParts =
				PartService.StartModification(originalLot.ProjectPartnerOrganizationParts);

			modificationLot.ProjectPartnerScientistParts =
				PartService.StartModification(originalLot.ProjectPartnerScientistParts);

			// Audit fields come from the request, but the committing user is always the caller,
			// never a value sent in the DTO.
			modificationLot.CommitModificationReasonId = commitDto.CommitModificationReasonId;
			modificationLot.Reason = commitDto.Reason;
			modificationLot.CommitDate = commitDto.CommitDate;
			modificationLot.CommitUserId = userContext.UserId;

			context.ProjectCommits.Add(modificationLot);
			context.SaveChanges();
			return Ok(modificationLot);
		}

		[HttpPost]
		[Route("RevertEraseModification")]
		public IHttpActionResult RevertEraseModification(ProjectCommit commitDto)
		{
			permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ProjectLot));

			// Unlike EraseModification, the project service builds the whole commit here, and this
			// action only sets the audit fields before adding and saving it.
			var modificationLot =
				this.projectService.RevertEraseModification(commitDto.LotId);

			modificationLot.CommitModificationReasonId = commitDto.CommitModificationReasonId;
			modificationLot.Reason = commitDto.Reason;
			modificationLot.CommitDate = commitDto.CommitDate;
			modificationLot.CommitUserId = userContext.UserId;

			context.ProjectCommits.Add(modificationLot);
			context.SaveChanges();
			return Ok(modificationLot);
		}
		[HttpDelete]
		[Route("{id:int}")]
		public void Delete(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(ProjectLot));
			// Workflow entries for the lot are removed before the lot itself. Both run inside one
			// transaction that is committed only after SaveChanges succeeds.
			using (var transaction = context.BeginTransaction())
			{
				actionWorkflowService.DeleteByLotId<ProjectLot>(id);
				lotService.Delete(id);
				context.SaveChanges();
				transaction.Commit();
			}
		}

		[HttpPost]
		[Route("{id:int}/StartModification")]
		public IHttpActionResult StartModification(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(ProjectLot));
			using (var transaction = context.BeginTransaction())
			{
				// The transaction covers whatever the project service writes and is committed
				// before the new commit is returned.
				var commit = this.projectService.StartModification(id);
				transaction.Commit();

				return Ok(commit);
			}
		}
		
		[HttpPost]
		[Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
		public IHttpActionResult StartModificationErase(int id, int groupModificationId)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(ProjectLot));
			using (var transaction = context.BeginTransaction())
			{
				// Starts an ordinary modification, then marks it as DraftForErase and ties it to
				// the group modification. Both changes are saved in the same transaction.
				var commit = this.projectService.StartModification(id);

				commit.GroupModificationId = groupModificationId;

				commit.State = CommitState.DraftForErase;
				context.SaveChanges();
				transaction.Commit();

				return Ok(commit);
			}
		}
		
		[HttpPost]
		[Route("{id:int}/StartModificationRevertErase")]
		public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(ProjectLot));
			using (var transaction = context.BeginTransaction())
			{
				// groupModificationId is not part of the route, so it is bound from the query
				// string. The service receives true and the caller's id, and the returned commit
				// is added here as a DraftForRevertErase member of the group.
				var commit = this.projectService.RevertEraseModification(id, true, userContext.UserId);

				commit.State = CommitState.DraftForRevertErase;

				commit.GroupModificationId = groupModificationId;
				context.ProjectCommits.Add(commit);
				context.SaveChanges();
				transaction.Commit();

				return Ok(commit);
			}
		}

		[HttpPost]
		[Route("FinishModification")]
		public IHttpActionResult FinishModification(ProjectCommit commitDto)
		{
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			// Single throws unless exactly one commit of the lot is in Receipt, NeedFinishing or
			// DraftForErase.
			var commit = context.ProjectCommits
				.Single(e => e.LotId == commitDto.LotId &&
				             (e.State == CommitState.Receipt || e.State == CommitState.NeedFinishing ||
				              e.State == CommitState.DraftForErase));
			
			// Commits that belong to a group modification are passed to the validator with the
			// group-modification error code before any transaction starts.
			if (commit.GroupModificationId.HasValue)
			{
				validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
			}
			
			using (var transaction = context.BeginTransaction())
			{
				// The DTO's reason fields are applied after the lot service finishes the commit,
				// and they are saved together in the same transaction.
				var committedLot = this.lotService.FinishModification(commitDto);
				committedLot.Reason = commitDto.Reason;
				committedLot.CommitModificationReasonId = commitDto.CommitModificationReasonId;
				
				context.SaveChanges();
				transaction.Commit();

				return Ok(committedLot);
			}
		}

		[HttpPost]
		[Route("{id:int}/CancelModification")]
		public IHttpActionResult CancelModification(int id)
		{
			permissionVerificator.Verify("registerRnd#edit", id, typeof(ProjectLot));
			using (var transaction = context.BeginTransaction())
			{
				// Cancellation is delegated entirely to the project service; the transaction wraps
				// whatever it changes.
				var lot = projectService.CancelModification(id);
				transaction.Commit();

				return Ok(lot);
			}
		}
	}
}
