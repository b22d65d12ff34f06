/*
 * Web API controllers for two kinds of part in a purpose commit, each built on the generic
 * AuthorizedSinglePartController, which supplies their standard endpoints. The basic-data
 * controller overrides three behaviours: cancelling a pending change, refusing erasure, and
 * attaching organization data to returned entities. Cancelling first checks the edit permission
 * and the group author. It then either restores a Deleted part or swaps a New part's entity for
 * the one in the lot's ActualWithModification commit. The change is saved once and logged as an
 * ActionWorkflow entry. The financing controller adds nothing to the base.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.PurposeModule.Models;
using LanriZa.Services;
using System.Linq;
using System.Web.Http;

namespace LanriZa.PurposeModule
{
	//PurposeBasic
	[RoutePrefix("api/PurposeCommit/PurposeBasic")]
	public class PurposeBasicController : AuthorizedSinglePartController<PurposeLot, PurposeCommit, PurposeBasicPart, PurposeBasic>
	{
		private readonly DomainValidator validator;
		private readonly ActionWorkflowService actionWorkflowService;


		/// <summary>
		/// The workflow service is passed to the base and also kept here, because
		/// CancelModification writes its own workflow entry.
		/// </summary>
		public PurposeBasicController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator validator, ActionWorkflowService actionWorkflowService)
		: base(context, permissionVerificator, actionWorkflowService)
		{
			this.validator = validator;
			this.actionWorkflowService = actionWorkflowService;
		}

		/// <summary>
		/// Undoes a pending change. A part in Deleted state simply reverts to Current. A New part is
		/// rolled back to the entity of the lot's ActualWithModification commit.
		/// </summary>
		public override IHttpActionResult CancelModification(int id)
		{
			// Both checks run before any data is read, so an unauthorized caller never reaches the
			// state change.
			VerifyPermissionByPartId("registerRnd#edit", id);
			VerifyGroupModificationAuthor(id);

			// Single throws unless the part exists and is in New or Deleted state, so Current parts
			// cannot be cancelled.
			var part = new PurposeBasicPart().GetAggregateRootIncludes(context)
				.Single(e => e.Id == id
				&& (e.State == PartState.New
				|| e.State == PartState.Deleted));

			// Reverting a deletion only flips the state back; the entity is untouched and no
			// workflow entry is written on this path.
			if (part.State == PartState.Deleted)
			{
				part.State = PartState.Current;
				context.SaveChanges();
				GetCustomLogic(part.Entity);
				return Ok(part);
			}

			// The commit is looked up with the part's own Id, so a part and its commit are
			// expected to share an Id; Single throws if no commit has it.
			var currentCommit = context.Set<PurposeCommit>()
					.Single(e => e.Id == part.Id);

			var previousCommit = context.Set<PurposeCommit>()
					.SingleOrDefault(e => e.LotId == currentCommit.LotId
					&& e.State == CommitState.ActualWithModification);

			// With no ActualWithModification commit on the lot, a New part has nothing to revert
			// to; ThrowErrorMessage is expected to stop execution here.
			if (previousCommit == null)
			{
				validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
			}

			var oldPart = new PurposeBasicPart().GetAggregateRootIncludes(context)
				.SingleOrDefault(e => e.Id == previousCommit.Id);

			if (oldPart == null)
			{
				validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
			}

			// The pending entity is only marked for removal here, so its removal and the
			// re-pointing below are committed together by the single SaveChanges that follows.
			EntityService.RemoveComplexEntity(part.Entity, context, saveDatabase: false);
			part.State = PartState.Current;
			// Both the navigation and the foreign key are set so the part points at the previous
			// commit's entity whichever one the context reads.
			part.Entity = oldPart.Entity;
			part.EntityId = oldPart.EntityId;

			context.SaveChanges();
			GetCustomLogic(part.Entity);

			ActionWorkflow actionWorkflow = new ActionWorkflow
			{
				PurposeLotId = currentCommit.LotId,
				Note = $"PurposeCommit:PurposeBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
			};
			actionWorkflowService.Create(actionWorkflow);

			return Ok(part);
		}

		/// <summary>
		/// After the same permission and author checks as CancelModification, erasing a basic part
		/// is answered with Part_CannotBeErased.
		/// </summary>
		public override IHttpActionResult Erase(int id)
		{
			VerifyPermissionByPartId("registerRnd#edit", id);
			VerifyGroupModificationAuthor(id);
			validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);
			return Ok();
		}

		/// <summary>
		/// Runs after each save in this class so the returned entity carries the current commit of
		/// its linked organization lot; parts without a linked lot are left as they are.
		/// </summary>
		protected override void GetCustomLogic(PurposeBasic entity)
		{
			if (entity.OrganizationLotId.HasValue)
			{
				entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, true, context);
			}
		}
	}

	//PurposeFinancingInformation
	[RoutePrefix("api/PurposeCommit/PurposeFinancingInformation")]
	public class PurposeFinancingInformationController : AuthorizedSinglePartController<PurposeLot, PurposeCommit, PurposeFinancingInformationPart, PurposeFinancingInformation>
	{
		/// <summary>
		/// All endpoints come from the base class; this constructor only forwards its dependencies.
		/// </summary>
		public PurposeFinancingInformationController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
		: base(context, permissionVerificator, actionWorkflowService)
		{
		}
	}
}
